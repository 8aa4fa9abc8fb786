/*
 * Event arguments carrying one snapshot use site, set at construction and read-only afterward.
 */
namespace Google.Play.Games.Service.Phenotype {
    using System;

    public class SoleUseSiteArgs : EventArgs {
      public SoleUseSiteArgs(IPhenotypeModule.SnapshotUseSite useSite) {
        UseSite = useSite;
      }

      public IPhenotypeModule.SnapshotUseSite UseSite { get; }
    }
}
