/*
 * Checks WPF binding input against one of four rules, chosen by the ValidationType string, which
 * must be set before validation runs. Validate returns success with no message, or failure with a
 * fixed message. A null or unrecognised ValidationType throws instead of failing validation.
 */
namespace Intel.Cysafen.Dppa.Client {
    using System;
    using System.Globalization; 
    using System.Windows.Controls;

    public class CustomValidationRule : ValidationRule {
        public string ValidationType { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            switch (ValidationType) {
                case "String":
                    if (value is String && value != null && (String)value != String.Empty) {
                        return new ValidationResult(true, null);
                    }
                    return new ValidationResult(false, "Input should be type of string and not empty");
                case "Double":
                    double d;
                    // The number is parsed from value.ToString() using the current culture, not
                    // cultureInfo, and must be strictly positive: "3.5" passes, while "0" and "-2"
                    // fail.
                    if (value != null && double.TryParse(value.ToString(), out d) && d > 0) {
                        return new ValidationResult(true, null);
                    }
                    return new ValidationResult(false, "Input should be type of double and not zero");
                case "DoubleOrZero":
                    double d2;
                    // Any number that parses passes, including "0" and "-2".
                    if (value != null && double.TryParse(value.ToString(), out d2)) {
                        return new ValidationResult(true, null);
                    }
                    return new ValidationResult(false, "Input should be type of double and not zero");
                case "Int32":
                    int i;
                    // Only positive whole numbers pass: "7" passes, while "2.5" and "0" fail.
                    if (value != null && Int32.TryParse(value.ToString(), out i) && i > 0) {
                        return new ValidationResult(true, null);
                    }
                    return new ValidationResult(false, "Input should be type of int and not zero");
                default:
                    throw new System.InvalidCastException(ValidationType + " is not supported");
            }
        }
    }
}
