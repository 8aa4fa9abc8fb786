// Stand-in for the service's themed dialogs (Google.Play.Games.Service.UI): writes each dialog to
// the console and keeps it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Google.Play.Games.Service.UI
{
    public class DialogModel
    {
        public string? Header { get; set; }
        public string? Body { get; set; }
        public string? PrimaryAction { get; set; }
    }

    public interface IDialogService
    {
        Task ShowThemedDialogAsync(DialogModel dialogModel);
    }

    public class ConsoleDialogService : IDialogService
    {
        public List<DialogModel> Shown { get; } = [];

        public Task ShowThemedDialogAsync(DialogModel dialogModel)
        {
            lock (Shown) Shown.Add(dialogModel);
            Console.WriteLine($"dialog: [{dialogModel.Header}] {dialogModel.Body} ({dialogModel.PrimaryAction})");
            return Task.CompletedTask;
        }
    }
}
