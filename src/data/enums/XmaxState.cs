namespace Launcher.data.enums
{
    /// <summary>
    /// Result of comparing the installed Xmax with the required version. Only NOT_INSTALLED means
    /// no installed version was found.
    /// </summary>
    public enum XmaxState
    {
        /// <summary>
        /// Xmax is not installed 
        /// </summary>
        NOT_INSTALLED,

        /// <summary>
        /// Version of installed Xmax is the same as the xmax requirement 
        /// </summary>
        INSTALLED_VERSION_EQUALS,

        /// <summary>
        /// Version of installed Xmax is greater than the required xmax state 
        /// </summary>
        INSTALLED_VERSION_HIGHER,

        /// <summary>
        /// Version of installed Xmax is lower than the required xmax state 
        /// </summary>
        INSTALLED_VERSION_LOWER
     }
    }
