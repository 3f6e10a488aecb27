namespace UsbExpertConsole.Test
{
    /// <summary>
    /// State of a test bench run, and of each step's result.
    /// </summary>
    public enum TestBenchStatus
    {
        Ready,
        Running,
        Passed,
        Failed,
    }
}
