using MelonLoader;

namespace S2_CM.ZenroLix
{
    /// <summary>The logger Marks writes to; set by CopperMesaCore when the mod starts, null before.</summary>
    internal static class Kit
    {
        public static MelonLogger.Instance Log;
    }
}
