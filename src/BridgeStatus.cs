namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>Connection state shown in the window and passed with StatusChanged.</summary>
    public enum BridgeStatus
    {
        NotPaired,
        Stopped,
        Connecting,
        Reconnecting,
        Connected,
    }
}
