namespace MivaRa
{
    /// <summary>
    /// The phone's language setting, fetched from DependencyService by App before its resources
    /// load.
    /// </summary>
    public interface IOsCulture
    {
        /// <summary>
        /// A culture name such as "en-GB".
        /// </summary>
        string GetCultureName();
    }
}
