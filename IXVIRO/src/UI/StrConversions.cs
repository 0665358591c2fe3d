using IXVIRO.Data;
using IXVIRO.Data.Entities;
using System;
using System.Linq;
using System.Text;

namespace IXVIRO.UI
{
    /// <summary>
    /// Contains utility methods for converting numbers and units into human-readable strings.
    /// </summary>
    public static class StrConversions
    {
        /// <summary>
        /// Custom date order ("ymd", "mdy" or "dmy"), or null for the language default.
        /// </summary>
        public static String custom_date_format = null;

         /// <summary>
        /// Converts a monetary value into a formatted string using the provided currency entity.
        /// </summary>
        public static string GetBalanceWithPlus(this long number, CurrencyEntity entity, bool full = false)
        {
            // The product is rounded up with decimal.Ceiling, toward positive infinity, so 1234 at
            // factor 1 gives 12.34 and shows 13, while -1234 gives -12.34 and shows -12.
            decimal num = decimal.Ceiling(number * entity.Factor / 100);

            // The currency entity's Order template decides where the symbol sits relative to the
            // amount, so this method never places the symbol itself.
            String temp = entity.Order.Replace("{amount}", CleanNumberWithPlus(num, 0)).Replace("{symbol}", entity.Symbol);

            // When full is set, the language's "currency" template wraps the symbol form and adds
            // the currency code.
            if (full)
            {
                return Localization.GetOrder("currency").Replace("{amount}", temp).Replace("{code}", entity.Code);
            }
            else
            {
                return temp;
            }
        }

                /// <summary>
        /// Converts a monetary value into a formatted string using the provided currency entity.
        /// </summary>
        public static string GetBalance(this long number, CurrencyEntity entity, bool full = false)
        {
            // Rounding matches GetBalanceWithPlus, so a signed and an unsigned display of one
            // balance show the same digits.
            decimal num = decimal.Ceiling(number * entity.Factor / 100);

            String temp = entity.Order.Replace("{amount}", CleanNumber(num, 0)).Replace("{symbol}", entity.Symbol);

            if (full)
            {
                return Localization.GetOrder("currency").Replace("{amount}", temp).Replace("{code}", entity.Code);
            }
            else
            {
                return temp;
            }
        }

        /// <summary>
        /// Returns the price per distance in the formatted string using the provided currency entity.
        /// </summary>
        public static string GetPricePerDistance(this long number, CurrencyEntity entity)
        {
            // The amount keeps its fraction, so prices under one currency unit still show their
            // decimals below.
            decimal num = number * entity.Factor / 100;

            if (Main.Settings.metric)
            {
                return OutOf(entity.Order.Replace("{amount}", CleanNumber(num, 2)).Replace("{symbol}", entity.Symbol), StrConversions.GetKm());
            }

            // A price per km becomes a price per mile by dividing by the miles-per-km factor. For
            // example 1 per km gives 1.609344 per mile, shown as 1.60 because CleanNumber cuts the
            // extra digits instead of rounding them.
            num /= 0.621371M;
            return OutOf(entity.Order.Replace("{amount}", CleanNumber(num, 2)).Replace("{symbol}", entity.Symbol), StrConversions.GetMiles());
        }

        /// <summary>
        /// Converts a float value into a formatted percent string (e.g., "+10%").
        /// </summary>
        public static string PercentChange(this float value)
        {
            // The sign is taken off before rounding so that halves round away from zero on both
            // sides. The language's negative template then adds the sign back.
            if (value < 0)
            {
                // The value is a fraction, not a percent, and keeps two decimals. For example
                // -0.12345 becomes 1234.5 + 0.5, truncated to 1235, then 12.35 inside the negative
                // template.
                return Localization.GetOrder("value_negative")
                    .Replace("{amount}", Localization.GetOrder("value_percent")
                    .Replace("{amount}", (((int)((value * -10000) + 0.5f)) / 100f).ToString()));
            }

            // Zero counts as positive here and goes through the "value_positive" template.
            return Localization.GetOrder("value_positive")
                .Replace("{amount}", Localization.GetOrder("value_percent")
                .Replace("{amount}", (((int)((value * 10000) + 0.5f)) / 100f).ToString()));
        }

        /// <summary>
        /// Converts a value into a formatted percent string.
        /// </summary>
        public static string Percent(this float value)
        {
            // This rounds to a whole percent. For example 0.456 becomes 45.6 + 0.5, truncated to
            // 46. Inputs are fractions, so 1 shows as 100.
            return Localization.GetOrder("value_percent").Replace("{amount}", ((int)((value * 100) + 0.5f)).ToString());
        }

        /// <summary>
        /// Converts a float value into a formatted percent string, clamping to 0 or 100.
        /// </summary>
        public static string PercentClamped(float value)
        {
            // Values at or past the bounds are fixed to exactly 100 or 0, so anything from 0.995
            // up never rounds to 100 and values at or past 1 never pass it.
            if (value >= 1) return Localization.GetOrder("value_percent").Replace("{amount}", "100");
            if (value <= 0) return Localization.GetOrder("value_percent").Replace("{amount}", "0");
            return StrConversions.Percent(value);
        }

        /// <summary>
        /// Converts a float value into a string with a "+" prefix if it is positive.
        /// </summary>
        public static string CleanNumberWithPlus(float number)
        {
            // Zero is treated as positive and gets the positive template.
            if (number >= 0)
            {
                return Localization.GetOrder("value_positive").Replace("{amount}", StrConversions.CleanNumber(number));
            }

            return StrConversions.CleanNumber(number);
        }

        /// <summary>
        /// Converts an integer into a string with a "+" prefix if it is positive.
        /// </summary>
        public static string CleanNumberWithPlus(int number)
        {
            if (number >= 0)
            {
                return Localization.GetOrder("value_positive").Replace("{amount}", StrConversions.CleanNumber(number));
            }

            return StrConversions.CleanNumber(number);
        }

        /// <summary>
        /// Converts an integer into a formatted string with thousands separators.
        /// </summary>
        public static string CleanNumber(this int number)
        {
            // The sign is taken off first so the digit grouping below counts only digits. The
            // language's negative template adds the sign back at the end.
            bool flag = number < 0;
            if (flag)
            {
                number = -number;
            }

            StringBuilder str = new StringBuilder(number.ToString());
            // Separators are inserted from the right, so every earlier index stays valid. For
            // example "1234567" (length 7) gets a separator at 4 and then at 1, giving
            // "1,234,567". Numbers of three digits or fewer get none.
            for (int i = str.Length - 3; i > 0; i -= 3)
            {
                // The separator comes from the language file rather than the system culture, so
                // grouping follows the game's language setting.
                str.Insert(i, Localization.GetOrder("thousands_separator"));
            }

            if (flag)
            {
                return Localization.GetOrder("value_negative").Replace("{amount}", str.ToString());
            }

            return str.ToString();
        }

        /// <summary>
        /// Converts a long into a string with a "+" prefix if it is positive.
        /// </summary>
        public static string CleanNumberWithPlus(long number)
        {
            if (number >= 0)
            {
                return Localization.GetOrder("value_positive").Replace("{amount}", StrConversions.CleanNumber(number));
            }

            return StrConversions.CleanNumber(number);
        }

        /// <summary>
        /// Converts a long into a formatted string with thousands separators.
        /// </summary>
        public static string CleanNumber(this long number)
        {
            bool flag = number < 0;
            if (flag)
            {
                number = -number;
            }

            // Grouping works as in the int overload, three digits at a time from the right.
            StringBuilder str = new StringBuilder(number.ToString());
            for (int i = str.Length - 3; i > 0; i -= 3)
            {
                str.Insert(i, Localization.GetOrder("thousands_separator"));
            }

            if (flag)
            {
                return Localization.GetOrder("value_negative").Replace("{amount}", str.ToString());
            }

            return str.ToString();
        }

        public static string CleanNumberNoBehind(decimal number)
        {
            // Subtracting the remainder cuts toward zero, because a decimal remainder takes the
            // sign of the dividend. For example 12.9 becomes 12 and -12.9 becomes -12.
            number -= number % decimal.One;//cut behind
            // Zero returns early, so it never goes through the negative template or the grouping.
            if (number == 0) return "0";
            bool flag = number < 0;
            if (flag)
            {
                number = -number;
            }

            // The number is already whole, so "N0" does no rounding. Only the digits are kept,
            // which removes the culture's own group separators before the language separator is
            // added.
            StringBuilder str = new StringBuilder(string.Join("", number.ToString("N0").Where(char.IsDigit)));
            for (int i = str.Length - 3; i > 0; i -= 3)
            {
                str.Insert(i, Localization.GetOrder("thousands_separator"));
            }

            if (flag)
            {
                return Localization.GetOrder("value_negative").Replace("{amount}", str.ToString());
            }

            return str.ToString();
        }

        /// <summary>
        /// Converts a float value into a formatted string with decimal points.
        /// </summary>
        public static string CleanNumber(this float number)
        {
            bool neg = number < 0f;
            if (number < 0f)
            {
                number = -number;
            }

            // This rounds to one decimal place, half up. For example 2.46 becomes 24.6 + 0.5,
            // truncated to 25, then 2.5.
            number = ((int)((number * 10) + 0.5f)) / 10f;
            float bp = number - (int)number;
            string str = CleanNumber((int)number);

            // A decimal is shown only when the rounded value has a nonzero tenth, so 3.0 prints as
            // "3".
            if (bp != 0)
            {
                // The tenth is rounded again to an integer, to absorb float error in bp. For
                // example a bp of 0.4999 still prints 5.
                str = str + Localization.GetOrder("decimal_separator") + ((int)((bp * 10) + 0.5f)).ToString();
            }

            if (neg)
            {
                return Localization.GetOrder("value_negative").Replace("{amount}", str.ToString());
            }

            return str.ToString();
        }

        /// <summary>
        /// Converts a decimal value into a formatted string with a specified number of decimal places.
        /// </summary>
        public static string CleanNumber(this decimal number, int numbers_behind = 1)
        {
            bool neg = number < decimal.Zero;
            if (neg)
            {
                number = -number;
            }

            // The fraction is split off before the integer part is formatted, because
            // CleanNumberNoBehind drops it.
            decimal bp = number % decimal.One;
            string str = CleanNumberNoBehind(number);

            // The fraction's text has the form "0.xyz", so its first two characters are cut to
            // keep only the digits. A zero fraction prints as "0", which is two or fewer
            // characters, so it is replaced by "0".
            string bps = bp.ToString();
            if (bps.Length<=2)
            {
                bps = "0";
            }
            else
            {
                bps = bps.Substring(2);
            }

            // Digits are padded or cut to exactly numbers_behind places, and extra digits are
            // truncated, not rounded. For example 0.375 with 2 places gives "37", and 0 gives
            // "00".
            if (bps.Length < numbers_behind && numbers_behind > 0)
            {
                bps = bps.PadRight(numbers_behind, '0');
            }
            else if (bps.Length> numbers_behind && numbers_behind > 0)
            {
                bps = bps.Substring(0, numbers_behind);
            }

            // Amounts of a million or more print without a fraction, whatever numbers_behind asks
            // for. A numbers_behind of 0 or less also leaves out the fraction.
            if (number < 1000000 && numbers_behind>0)
            {
                str = str + Localization.GetOrder("decimal_separator") + bps;
            }

            if (neg)
            {
                return Localization.GetOrder("value_negative").Replace("{amount}", str.ToString());
            }

            return str.ToString();
        }

        public static string CleanNumberWithPlus(decimal number, int numbers_behind = 1)
        {
            // Zero is treated as positive and is wrapped in the positive template.
            if (number >= 0)
            {
                return Localization.GetOrder("value_positive").Replace("{amount}", StrConversions.CleanNumber(number, numbers_behind));
            }

            return StrConversions.CleanNumber(number, numbers_behind);
        }

        /// <summary>
        /// Returns the loading speed of a vehicle entity as a formatted string.
        /// </summary>
        public static string GetLoadingSpeed(VehicleBaseEntity entity)
        {
            // This is load speed times station time, divided by 10, and then shown with one
            // decimal.
            string speed = StrConversions.CleanNumber(entity.GetLoadSpeed() * GameWorld.RouteInstance.GetStationTime(entity) / 10);
            // The "<!cicon_passenger>" prefix is a HUD icon tag that the text renderer reads. It
            // is not text the player sees.
            return StrConversions.OutOf("<!cicon_passenger> " + speed, Localization.GetVehicle("destination"));
        }

        /// <summary>
        /// Converts a string "out of" value into a formatted string (e.g., "3 out of 5").
        /// </summary>
        public static string OutOf(string a, string b)
        {
            // The language's "value_max" template decides both the word order and the wording of
            // "amount of max".
            return Localization.GetOrder("value_max").Replace("{amount}", a).Replace("{max}", b);
        }

        /// <summary>
        /// Converts two integers into a formatted "out of" string.
        /// </summary>
        public static string OutOf(this int amount, int max)
        {
            return Localization.GetOrder("value_max").Replace("{amount}", StrConversions.CleanNumber(amount)).Replace("{max}", StrConversions.CleanNumber(max));
        }

        /// <summary>
        /// Converts two long integers into a formatted "out of" string.
        /// </summary>
        public static string OutOf(long amount, long max)
        {
            return Localization.GetOrder("value_max").Replace("{amount}", StrConversions.CleanNumber(amount)).Replace("{max}", StrConversions.CleanNumber(max));
        }

        /// <summary>
        /// Converts two monetary values along with a currency entity into a formatted "out of" string.
        /// </summary>
        public static string OutOfBalance(long amount, long max, CurrencyEntity entity)
        {
            return Localization.GetOrder("value_max").Replace("{amount}", StrConversions.GetBalance(amount, entity)).Replace("{max}", StrConversions.GetBalance(max, entity));
        }

        /// <summary>
        /// Converts a monetary value and text into a formatted "out of" string using a currency entity.
        /// </summary>
        public static string OutOfBalance(long amount, string text, CurrencyEntity entity)
        {
            return Localization.GetOrder("value_max").Replace("{amount}", StrConversions.GetBalance(amount, entity)).Replace("{max}", text);
        }

        /// <summary>
        /// Converts two floats into a formatted "out of" string.
        /// </summary>
        public static string OutOf(float amount, float max)
        {
            return Localization.GetOrder("value_max").Replace("{amount}", StrConversions.CleanNumber(amount)).Replace("{max}", StrConversions.CleanNumber(max));
        }

        /// <summary>
        /// Converts two floats into a formatted "out of percent" string.
        /// </summary>
        public static string OutOfPercent(float amount, float max)
        {
            return Localization.GetOrder("value_max").Replace("{amount}", StrConversions.Percent(amount)).Replace("{max}", StrConversions.Percent(max));
        }

        /// <summary>
        /// Returns a formatted string representing a value multiple times (e.g., "x2").
        /// </summary>
        public static string GetTimes(this int number)
        {
            return Localization.GetOrder("value_times").Replace("{amount}", StrConversions.CleanNumber(number));
        }

        /// <summary>
        /// Returns a formatted string representing a float value multiple times.
        /// </summary>
        public static string GetTimes(this float number)
        {
            return Localization.GetOrder("value_times").Replace("{amount}", StrConversions.CleanNumber(number));
        }

        /// <summary>
        /// Returns the speed formatted as "{amount} {unit}".
        /// </summary>
        public static string GetSpeed(double value)
        {
            // Speeds come in as km/h. For imperial they are converted to mph before rounding.
            if (Main.Settings.metric)
            {
                return StrConversions.GetKmh(value);
            }
            else
            {
                // For example 100 km/h times 0.621371 is 62.14, shown as 62 mph.
                return StrConversions.GetMph(value * 0.621371);
            }
        }

        public static string GetDistance(double value)
        {
            if (Main.Settings.metric)
            {
                return StrConversions.GetKm(value);
            }
            else
            {
                // Distances come in as km, so this is the same conversion as for speed.
                return StrConversions.GetMiles(value * 0.621371);
            }
        }

        /// <summary>
        /// Returns the mass formatted as "{amount} {unit}".
        /// </summary>
        public static string GetMass(double value)
        {
            // Mass comes in as kilograms. In metric, values from 1000 kg up show as whole tonnes.
            if (Main.Settings.metric)
            {
                if (value >= 1000)
                {
                    // Rounding is half up to whole tonnes, so 1500 kg shows as 2 t and 1499 kg as
                    // 1 t.
                    value /= 1000;
                    // "length_unit" works as a general "amount unit" template for every measure,
                    // not only for lengths.
                    return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value + 0.5))).Replace("{unit}", StrConversions.GetTonne());
                }

                return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value + 0.5))).Replace("{unit}", StrConversions.GetKilogram());
            }

            // Kilograms are changed to pounds, and from 2000 lb up the value shows in 2000 lb tons
            // under the same tonne label. For example 1000 kg is 2204.62 lb, which becomes 1.10
            // and shows as 1.
            value *= 2.20462d;
            if (value >= 2000)//ignore british ton 2204.62
            {
                value /= 2000;
                return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value + 0.5))).Replace("{unit}", StrConversions.GetTonne());
            }

            return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value + 0.5))).Replace("{unit}", StrConversions.GetPound());
        }

        public static string GetPower(float value)
        {
            // The value is rounded to whole horsepower, half up.
            return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value + 0.5f))).Replace("{unit}", StrConversions.GetHP());
        }

        /// <summary>
        /// Returns the speed formatted as "{amount} {unit}".
        /// </summary>
        public static string GetSpeed(this float value)
        {
            return StrConversions.GetSpeed((double)value);
        }

        /// <summary>
        /// Returns the speed per second formatted as "{amount} {unit}".
        /// </summary>
        public static string GetSpeedPerSec(float value)
        {
            if (Main.Settings.metric)
            {
                // The value is cut to one decimal without rounding, for example 2.38 gives 2.3.
                return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value*10)/10f)).Replace("{unit}", StrConversions.GetKmsec());
            }

            return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value * 0.621371f * 3600f * 10) / 10f)).Replace("{unit}", StrConversions.GetMph());
        }

        /// <summary>
        /// Returns the speed in km/h formatted as "{amount} {unit}".
        /// </summary>
        public static string GetKmh(float value)
        {
            return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value + 0.5f))).Replace("{unit}", StrConversions.GetKmh());
        }

        /// <summary>
        /// Returns the speed in km/h formatted as "{amount} {unit}".
        /// </summary>
        public static string GetKmh(double value)
        {
            return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value + 0.5))).Replace("{unit}", StrConversions.GetKmh());
        }

        /// <summary>
        /// Returns the speed in mph formatted as "{amount} {unit}".
        /// </summary>
        public static string GetMph(double value)
        {
            return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value + 0.5))).Replace("{unit}", StrConversions.GetMph());
        }

        /// <summary>
        /// Returns the distance in km formatted as "{amount} {unit}".
        /// </summary>
        public static string GetKm(double value)
        {
            return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value + 0.5))).Replace("{unit}", StrConversions.GetKm());
        }

        public static string GetMiles(double value)
        {
            return Localization.GetOrder("length_unit").Replace("{amount}", StrConversions.CleanNumber((int)(value + 0.5))).Replace("{unit}", StrConversions.GetMiles());
        }

        /// <summary>
        /// Returns the unit "km/h".
        /// </summary>
        public static string GetKmh()
        {
            return Localization.GetStats("km/h");
        }

        /// <summary>
        /// Returns the unit "km/s".
        /// </summary>
        public static string GetKmsec()
        {
            return Localization.GetStats("km/s");
        }

        /// <summary>
        /// Returns the unit "mph".
        /// </summary>
        public static string GetMph()
        {
            return Localization.GetStats("mph");
        }

        /// <summary>
        /// Returns the unit "km".
        /// </summary>
        public static string GetKm()
        {
            return Localization.GetStats("km");
        }

        /// <summary>
        /// Returns the unit "m".
        /// </summary>
        public static string GetMeter()
        {
            return Localization.GetStats("m");
        }

        /// <summary>
        /// Returns the unit "miles".
        /// </summary>
        public static string GetMiles()
        {
            return Localization.GetStats("miles");
        }

        public static string GetKilogram()
        {
            return Localization.GetStats("kg");
        }

        public static string GetTonne()
        {
            return Localization.GetStats("t");
        }
        

        public static string GetPound()
        {
            return Localization.GetStats("pound");
        }
        

        public static string GetHP()
        {
            return Localization.GetStats("hp");
        }

        /// <summary>
        /// Returns a formatted string representing time (without seconds) from the seconds input.
        /// </summary>
        public static string GetTimeNoSeconds(int seconds)
        {
            // Anything under one minute shows as "00:00". The display has hours and minutes only.
            if (seconds < 60) return "00:00";//60/60
            // Leftover seconds are dropped, not rounded. For example 3725 s is 62 min, which shows
            // as "01:02".
            int ms_no_remainder = seconds / 60;
            if (ms_no_remainder >= 60)
            {
                // Hours are not capped at 24, so 90000 s shows as "25:00".
                int s = ms_no_remainder / 60;
                ms_no_remainder = ms_no_remainder % 60;

                return StrConversions.DoubleDigit(s) + ":" +
                       StrConversions.DoubleDigit(ms_no_remainder);
            }
            return "00:"+StrConversions.DoubleDigit(ms_no_remainder);
        }

        private static string DoubleDigit(int value) {
            // This pads one-digit values to two digits so the clock columns line up.
            if (value < 10) return "0" + value;
            return ""+value;
        }

        /// <summary>
        /// Returns a formatted string representing time from the seconds input.
        /// </summary>
        public static string GetTime(this int seconds)
        {
            // Each unit appears only once the total reaches it. For example 3725 s gives "1h 2m
            // 5s" and 59 gives "59s", using the language's unit suffixes.
            if (seconds >= 60)
            {
                int ms_no_remainder = seconds / 60;
                seconds = seconds % 60;
                if (ms_no_remainder >= 60)
                {
                    int h = ms_no_remainder / 60;
                    ms_no_remainder = ms_no_remainder % 60;

                    return h + Localization.GetStats("unit_hour") + " " + ms_no_remainder + Localization.GetStats("unit_minute") + " " + seconds + Localization.GetStats("unit_second");
                }
                return ms_no_remainder + Localization.GetStats("unit_minute") + " " + seconds + Localization.GetStats("unit_second");
            }
            return seconds + Localization.GetStats("unit_second");
        }
        /// <summary>
        /// Returns a formatted string representing time from the seconds input.
        /// </summary>
        public static string GetTime(long seconds)
        {
            if (seconds >= 60)
            {
                long ms_no_remainder = seconds / 60;
                seconds = seconds % 60;
                if (ms_no_remainder >= 60)
                {
                    long h = ms_no_remainder / 60;
                    ms_no_remainder = ms_no_remainder % 60;

                    return h + Localization.GetStats("unit_hour") + " " + ms_no_remainder + Localization.GetStats("unit_minute") + " " + seconds + Localization.GetStats("unit_second");
                }
                return ms_no_remainder + Localization.GetStats("unit_minute") + " " + seconds + Localization.GetStats("unit_second");
            }
            return seconds + Localization.GetStats("unit_second");
        }

        /// <summary>
        /// Returns a formatted string representing time from the seconds input (with the level of seconds).
        /// </summary>
        public static string GetTime(float seconds)
        {
            // Seconds are rounded to two decimals first, so the seconds value shown under an hour
            // can have up to two decimals.
            seconds = ((int)((seconds * 100) + 0.5f)) / 100f;//round to two decimal places
            if (seconds >= 60)
            {
                // Whole minutes come from the truncated seconds, while the remainder keeps its
                // fraction. For example 75.5 gives 1 minute and 15.5 seconds.
                int ms_no_remainder = (int)seconds / 60;
                seconds = seconds % 60;
                if (ms_no_remainder >= 60)
                {
                    int h = ms_no_remainder / 60;
                    ms_no_remainder = ms_no_remainder % 60;

                    return h + Localization.GetStats("unit_hour") + " " + ms_no_remainder + Localization.GetStats("unit_minute");
                }
                return ms_no_remainder + Localization.GetStats("unit_minute") + " " + seconds + Localization.GetStats("unit_second");
            }
            return seconds + Localization.GetStats("unit_second");
        }

        /// <summary>
        /// Returns a formatted date string combining year, month and day parts.
        /// </summary>
        public static string Date(int year, int month, int day)
        {
            // The language's "date" template has to contain all three named placeholders. If it
            // does not, a fixed dash-separated order is used.
            string format = Localization.GetOrder("date");

            // A custom order is used only when the language template is complete. It then takes
            // "date_n", whose placeholders {0}, {1} and {2} are positions, not fields.
            if (custom_date_format != null)
            {
                if (custom_date_format == "ymd")
                {
                    if (!format.Contains("{year}") || !format.Contains("{month}") || !format.Contains("{day}"))
                    {
                        return $"{StrConversions.GetYear(year)}-{StrConversions.GetMonth(month)}-{StrConversions.GetDay(day)}";//default: YYYY-MM-dd
                    }
                    else
                    {
                        format = Localization.GetOrder("date_n");
                        // Year, month and day fill positions 0, 1 and 2 in that order.
                        return format.Replace("{0}", StrConversions.GetYear(year)).Replace("{1}", StrConversions.GetMonth(month)).Replace("{2}", StrConversions.GetDay(day));
                    }
                }
                else if (custom_date_format == "mdy")
                {
                    if (!format.Contains("{year}") || !format.Contains("{month}") || !format.Contains("{day}"))
                    {
                        return $"{StrConversions.GetMonth(month)}-{StrConversions.GetDay(day)}-{StrConversions.GetYear(year)}";//default: MM-dd-YYYY
                    }
                    else
                    {
                        format = Localization.GetOrder("date_n");
                        // Month goes first and year last. Only the mapping from fields to
                        // positions changes between the custom orders.
                        return format.Replace("{2}", StrConversions.GetYear(year)).Replace("{0}", StrConversions.GetMonth(month)).Replace("{1}", StrConversions.GetDay(day));
                    }
                }
                else if (custom_date_format == "dmy")
                {
                    if (!format.Contains("{year}") || !format.Contains("{month}") || !format.Contains("{day}"))
                    {
                        return $"{StrConversions.GetDay(day)}-{StrConversions.GetMonth(month)}-{StrConversions.GetYear(year)}";//default: dd-MM-YYYY
                    }
                    else
                    {
                        format = Localization.GetOrder("date_n");
                        // Day goes first and year last.
                        return format.Replace("{2}", StrConversions.GetYear(year)).Replace("{1}", StrConversions.GetMonth(month)).Replace("{0}", StrConversions.GetDay(day));
                    }
                }
            }

            if (!format.Contains("{year}") || !format.Contains("{month}") || !format.Contains("{day}"))
            {
                return $"{StrConversions.GetYear(year)}-{StrConversions.GetMonth(month)}-{StrConversions.GetDay(day)}";//default: YYYY-MM-dd
            }

            // This default path uses the plain year and two-digit month and day, without the
            // Japanese or Korean suffixes added by GetYear, GetMonth and GetDay.
            return format.Replace("{year}", year.ToString()).Replace("{month}", StrConversions.GetDoubleDigit(month)).Replace("{day}", StrConversions.GetDoubleDigit(day));
        }

        /// <summary>
        /// Returns the year formatted for the current language.
        /// </summary>
        public static string GetYear(int year)
        {
            // Japanese and Korean add a year marker after the number. Every other language gets
            // the bare number.
            if (Localization.Language == "ja")
            {
                return year + "年";
            }
            else if (Localization.Language == "ko")
            {
                return year + "년";
            }
            return year.ToString();
        }

        /// <summary>
        /// Returns the month formatted for the current language.
        /// </summary>
        public static string GetMonth(int month)
        {
            if (Localization.Language == "ja")
            {
                // The month is padded to two digits before the suffix, for example 3 becomes
                // "03月".
                return StrConversions.GetDoubleDigit(month) + "月";
            }
            else if (Localization.Language == "ko")
            {
                return StrConversions.GetDoubleDigit(month) + "월";
            }
            return StrConversions.GetDoubleDigit(month);
        }

        /// <summary>
        /// Returns the day formatted for the current language.
        /// </summary>
        public static string GetDay(int day)
        {
            if (Localization.Language == "ja")
            {
                return StrConversions.GetDoubleDigit(day) + "日";
            }
            else if (Localization.Language == "ko")
            {
                return StrConversions.GetDoubleDigit(day) + "일";
            }
            return StrConversions.GetDoubleDigit(day);
        }

        private static string GetDoubleDigit(int amount)
        {
            // This pads single digits only. Values from 10 up are printed as they are.
            if (amount < 10)
            {
                return "0" + amount;
            }

            return amount.ToString();
        }

        /// <summary>
        /// Power comes in as kW and is scaled through MW, GW and TW, each step dividing by 1000 and
        /// keeping two decimals.
        /// </summary>
        public static string GetPower(long power)
        {
            bool neg = power < 0;
            if (power < 0)
            {
                power = -power;
            }

            
            string str = Localization.GetOrder("length_unit");
            // The test is strictly greater than, so exactly 1000 stays "1,000.00 kW" and 2500
            // becomes "2.50 MW".
            if (power > 1000)
            {
                decimal mw = power / 1000M;
                if (mw > 1000)
                {
                    mw /= 1000;
                    if (mw > 1000)
                    {
                        // Past 1000 GW the value is divided once more and labelled TW, and any
                        // larger value stays in TW.
                        str = str.Replace("{amount}", CleanNumber(mw / 1000, 2)).Replace("{unit}", Localization.GetGeneral("tw"));
                    }
                    else
                    {
                        str = str.Replace("{amount}", CleanNumber(mw, 2)).Replace("{unit}", Localization.GetGeneral("gw"));
                    }
                }
                else
                {
                    str = str.Replace("{amount}", CleanNumber(mw, 2)).Replace("{unit}", Localization.GetGeneral("mw"));
                }
            }
            else
            {
                str = str.Replace("{amount}", CleanNumber((decimal)power, 2)).Replace("{unit}", Localization.GetGeneral("kw"));
            }

            // The sign is taken off before scaling so that the unit thresholds apply to the size
            // of the value. The negative template then wraps the whole amount-and-unit text.
            if (neg)
            {
                return Localization.GetOrder("value_negative").Replace("{amount}", str);
            }

            return str;
        }

        public static string GetKWH(long power)
        {
            bool neg = power < 0;
            if (power < 0)
            {
                power = -power;
            }
            string str = Localization.GetOrder("length_unit");
            // Energy is always shown in kWh with two decimals, with no scaling to larger units.
            str = str.Replace("{amount}", StrConversions.CleanNumber((decimal)power, 2)).Replace("{unit}", Localization.GetGeneral("kwh"));

            if (neg)
            {
                return Localization.GetOrder("value_negative").Replace("{amount}", str);
            }

            return str;
        }
    }
}
