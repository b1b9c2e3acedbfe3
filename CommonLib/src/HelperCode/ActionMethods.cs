namespace CommonLib.HelperCode
{

    /// <summary>
    /// This enumeration uses two discrete items to represent the
    /// action methods for when the crop chute or conveyor settings
    /// are set.
    /// </summary>
    public enum ActionMethods
    {
        /// <summary>
        /// Auto is 0 and therefore the default value.
        /// </summary>
        Auto,
        Manual
    }
}
