namespace ZalsaTro {
  /// <summary>
  /// With items, Crit(0.1, 1, 0.25) gives 0.25; Payout(10, true, 1.5) gives 15.
  /// </summary>
  public static class IntegrationRules {
    /// <summary>Changes no native luck value and establishes a bounded minimum in either instance order</summary>
    public static float Crit(float ordinary, int items, float floor) => items <= 0 ? ordinary : System.Math.Max(ordinary, floor);

    /// <summary>Adds a proportional payment only to a native obstructed transaction</summary>
    public static float Payout(float native, bool obstructed, float multiplier) => obstructed ? native * multiplier : native;
  }
}
