namespace Submersion.Model.Puzzles
{
    /// <summary>Résultat de l'usage d'un périphérique.</summary>
    public enum UseResult
    {
        /// <summary>
        /// WordKeypad returns Refused on a wrong word and UnknownAction for anything but submit.
        /// </summary>
        Done,
        Refused,
        UnknownAction,
        UnknownDevice
    }
}
