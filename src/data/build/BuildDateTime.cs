/*
 * Defines an assembly-level attribute that carries a build date string, and a helper that reads it
 * back from the executing assembly to return the build year.
 */
using System;
using System.Reflection;

namespace Launcher.data.build
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class BuildDateTimeAttribute : Attribute
    {
        public string Date { get; set; }

        public BuildDateTimeAttribute(string date)
        {
            Date = date;
        }

        /// <summary>
        /// Parses the date with the invariant culture. A missing attribute or text that cannot be
        /// parsed gives DateTime.MinValue.Year, which is 1.
        /// </summary>
        public static int GetAssemblyBuildYear()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            object? attribute = Attribute.GetCustomAttribute(executingAssembly, typeof(BuildDateTimeAttribute));
            string? rawBuildDate = (attribute as BuildDateTimeAttribute)?.Date;
            bool isOK = DateTime.TryParse(rawBuildDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime buildDateTime);
            return isOK ? buildDateTime.Year : DateTime.MinValue.Year;
        }
    }
}
