using Launcher.Properties;

using System.Globalization;
using System.Net;
using System.Windows.Controls;

namespace Launcher.util
{
    public class PortValidation : ValidationRule
    {
        //Called whenever the attached control has its text changed
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string input = (value ?? "").ToString();
            if (string.IsNullOrEmpty(input))
            {
                //Allow empty field, will be checked on "Submit"
                return ValidationResult.ValidResult;
            }

            if (int.TryParse(input, out int result))
            {
                if (0 < result && result <= IPEndPoint.MaxPort)
                {
                    return ValidationResult.ValidResult;
                }
            }
            return new ValidationResult(false, Resources.InvalidPortFormat);
        }
    }
}
