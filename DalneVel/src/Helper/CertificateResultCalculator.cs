using DalneVel.Library.Models.Trip;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DalneVel.Helper {

    /// <summary>
    /// Fills the Error and Result rows of one certificate group from its Actual and Measured Trip
    /// Time rows, matching rows by parameter name.
    /// </summary>
    public static class CertificateResultCalculator {

        /// <summary>
        /// Recalculates error percentage, error second, and result pass/fail for trip certificate parameters.
        /// </summary>
        /// <param name="groupParams">List of parameters for the current group.</param>
        /// <param name="getScaledValue">Function to scale value using factor, division, offset.</param>
        public static void RecalculateResult(List<TripParamModel> groupParams, Func<string, string, string, string, double> getScaledValue) {
            var actualParam = groupParams.FirstOrDefault(p => p.ParameterName.Contains("Actual Trip Time", StringComparison.OrdinalIgnoreCase));
            var measuredParam = groupParams.FirstOrDefault(p => p.ParameterName.Contains("Measured Trip Time", StringComparison.OrdinalIgnoreCase));
            var errorPercentParam = groupParams.FirstOrDefault(p => p.ParameterName.Equals("Error", StringComparison.OrdinalIgnoreCase) && p.Unit == "%");
            var errorSecondParam = groupParams.FirstOrDefault(p => p.ParameterName.Equals("Error", StringComparison.OrdinalIgnoreCase) &&
                (p.Unit?.Equals("sec", StringComparison.OrdinalIgnoreCase) == true || p.Unit?.Equals("s", StringComparison.OrdinalIgnoreCase) == true));
            var resultParam = groupParams.FirstOrDefault(p => p.ParameterName.Equals("Result", StringComparison.OrdinalIgnoreCase));

            // Leaves every derived row untouched until both rows exist and a measured value has
            // been typed in.
            if (actualParam == null || measuredParam == null || string.IsNullOrWhiteSpace(measuredParam.UserValue))
                return;

            // The actual time comes from the configured Value, while the measured time comes from
            // the user's entry.
            double actual = getScaledValue(actualParam.Value, actualParam.Factor, actualParam.Divison, actualParam.Offset);
            double measured = getScaledValue(measuredParam.UserValue, measuredParam.Factor, measuredParam.Divison, measuredParam.Offset);

            double errorSeconds = Math.Abs(measured - actual);
            // An actual time of zero gives infinity or NaN here, and a NaN percent never passes
            // the percent limit. Example: actual 2.0, measured 2.1 gives 5 %.
            double errorPercent = Math.Abs((measured - actual) / actual) * 100.0;

            if (errorPercentParam != null)
                errorPercentParam.DisplayValue = $"{errorPercent:0.##} %";

            if (errorSecondParam != null)
                errorSecondParam.DisplayValue = $"{errorSeconds:0.###} s";

            // Pass/Fail logic
            var percentLimitParam = groupParams.FirstOrDefault(p => p.ParameterName.Equals("Error Percent Limit", StringComparison.OrdinalIgnoreCase));
            var secondLimitParam = groupParams.FirstOrDefault(p => p.ParameterName.Equals("Error Second Limit", StringComparison.OrdinalIgnoreCase));

            // A missing limit row scales "0", so its limit is zero and an error only passes that
            // check when it is zero.
            double percentLimit = getScaledValue(percentLimitParam?.Value ?? "0", percentLimitParam?.Factor, percentLimitParam?.Divison, percentLimitParam?.Offset);
            double secondLimit = getScaledValue(secondLimitParam?.Value ?? "0", secondLimitParam?.Factor, secondLimitParam?.Divison, secondLimitParam?.Offset);

            if (resultParam != null) {
                // Rounding both sides to two decimals lets floating point noise in the
                // subtraction, such as 0.0500000001 against 0.05 or 5.000000000000004 % against
                // 5 %, still pass.
                var roundedErrorSeconds = Math.Round(errorSeconds, 2);
                var roundedSecondLimit = Math.Round(secondLimit, 2);
                var roundedErrorPercent = Math.Round(errorPercent, 2);
                var roundedPercentLimit = Math.Round(percentLimit, 2);
                // A trip passes when either the percent error or the seconds error is within its
                // limit.
                resultParam.DisplayValue = (roundedErrorPercent <= roundedPercentLimit || roundedErrorSeconds <= roundedSecondLimit) ? "PASS" : "FAIL";
            }
        }

        /// <summary>
        /// Computes (value × factor ÷ division) + offset. A value that does not parse gives 0, and
        /// other parts that do not parse fall back to 1, 1 and 0. Example: "120", "1", "100", "0"
        /// gives 1.2. Model values and entries write decimals with a dot whatever the culture.
        /// </summary>
        public static double GetScaledValue(string rawValue, string factorStr, string divisionStr, string offsetStr) {
            const NumberStyles style = NumberStyles.Float | NumberStyles.AllowThousands;
            var culture = CultureInfo.InvariantCulture;
            if (!double.TryParse(rawValue, style, culture, out double val)) return 0;
            double factor = double.TryParse(factorStr, style, culture, out double f) ? f : 1;
            double division = double.TryParse(divisionStr, style, culture, out double d) ? d : 1;
            double offset = double.TryParse(offsetStr, style, culture, out double o) ? o : 0;
            return ((val * factor) / division) + offset;
        }
    }
}
