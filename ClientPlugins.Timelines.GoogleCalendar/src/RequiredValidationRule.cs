/*
 * Fails validation when the bound value is null or its text is empty, returning a fixed error
 * message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar {
	public class RequiredValidationRule : ValidationRule {
		public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
			var result = new ValidationResult(true, null);
			// Null is treated as empty text, so it fails the same length check.
			if (value == null) {
				value = string.Empty;
			}

			if (value.ToString().Length <= 0) {
				result = new ValidationResult(false, "You must enter your client secrets.");
			}
			return result;
		}
	}
}
