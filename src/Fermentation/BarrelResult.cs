namespace Winemaking.Features.Fermentation
{
    /// <summary>The outcome of a barrel operation and the message the player sees.</summary>
    internal struct BarrelResult
    {
        public bool Ok;
        public string Message;

        /// <summary>A refusal; the message is a $token, localized here.</summary>
        public static BarrelResult Fail(string message) =>
            new BarrelResult { Ok = false, Message = Localization.instance.Localize(message) };

        /// <summary>A success; the message is already localized.</summary>
        public static BarrelResult Success(string message) =>
            new BarrelResult { Ok = true, Message = message };
    }
}
