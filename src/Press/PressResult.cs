/*
 * Carries the outcome of a press action as a success flag, a message and an optional amount.
 */
namespace Winemaking.Features.Press
{
    internal struct PressResult
    {
        public bool Ok;
        public string Message;
        public int Amount;

        /// <summary>
        /// Only failure messages are localized; Success stores its text exactly as given.
        /// </summary>
        public static PressResult Fail(string message) =>
            new PressResult { Ok = false, Message = Localization.instance.Localize(message) };

        public static PressResult Success(string message, int amount = 0) =>
            new PressResult { Ok = true, Message = message, Amount = amount };
    }
}
