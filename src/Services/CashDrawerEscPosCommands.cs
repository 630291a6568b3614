namespace BrileVik.Windows.Services;

internal static class CashDrawerEscPosCommands
{
    /// <summary>
    /// ESC p m t1 t2 with the legacy 55/121 timing; m is 1 (pin 5) for "drawer_2", else 0 (pin 2).
    /// </summary>
    public static byte[] BuildOpenDrawerCommand(string drawer)
    {
        byte pin = drawer == "drawer_2" ? (byte)1 : (byte)0;
        return new byte[] { 27, 112, pin, 55, 121 };
    }
}
