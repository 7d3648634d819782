namespace OSIsoft.AFModeler.Config {
  /// <summary>
  /// How a new flow is created (ApplicationSettings.FlowCreation).
  /// </summary>
  internal enum FlowCreation {
    /// <summary>
    /// This is the only member, so it is also the enum's default value of zero.
    /// </summary>
    MakeLocal
  }
}
