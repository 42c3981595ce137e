using Newtonsoft.Json;

using static KInput;

public partial class UserLib {
    #region Errors

    /// <summary>
    /// This exception is thrown when a user input function is interrupted due to character exit or mouse click depending on the InputSettings.
    /// </summary>
    public class InputException : System.Exception {
        /// <summary>
        /// For exceptions caused by mouse-exiting, this property will contain the InputEvent that triggered the exit.
        /// </summary>
        public InputEvent InputEvent;

        /// <summary>
        /// The input text at the moment of interruption travels as the exception message, so
        /// callers can read it back and keep partial input.
        /// </summary>
        public InputException(string inputString, InputEvent inputEvent) : base(inputString) {
            InputEvent = inputEvent;
        }
    }

    #endregion
}
