namespace Google.Play.Games.Service.Phenotype {
  using Google.Play.Games.Metrics;

  // All the functions we want to provide over gRPC.
  public interface IPhenotypeController {
    /// <summary>
    /// useSite records which caller took the checkout, so checkouts can be told apart in debug
    /// output.
    /// </summary>
    BattlestarFlagsCheckout CheckOutFlagsSnapshot(
        IPhenotypeModule.SnapshotUseSite useSite);
    PhenotypeDetails.Types.FlagsCheckoutDetails GetFlagsCheckoutDetails();
    /// <summary>
    /// These three values are written into ApplicationProperties, which flag evaluation reads as
    /// inputs.
    /// </summary>
    void UpdateApplicationProperties(GraphicsApiType graphicsApiType, HypervisorType hypervisorType, MachineTier machineTier);
  }
}
