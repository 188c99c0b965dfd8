// Stand-in for the host application's CommonTools library: the value editor's description of
// a value (properties, command, random mask) and the factory of field values.
using System.Globalization;
using MultiValue;
using Numeric = System.Numerics.BigInteger;

namespace CommonTools.Util { }

namespace CommonTools
{
    public class ValueInfo
    {
        private readonly ValueInfoProperties m_properties = new ValueInfoProperties();

        public ValueInfoProperties Properties { get { return m_properties; } }

        public static class RandomInfo
        {
            /// <summary>
            /// The mask as hex digits for bitLength bits: its bits beyond the length cleared, all ones
            /// when it is empty or not hex.
            /// </summary>
            public static string ValidateMask(string mask, int bitLength)
            {
                Numeric all = (Numeric.One << bitLength) - 1;
                string hex = mask.StartsWith("0x") || mask.StartsWith("0X") ? mask.Substring(2) : mask;
                Numeric value;
                if (!Numeric.TryParse("0" + hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                    value = all;
                if (hex.Length == 0)
                    value = all;
                int digits = System.Math.Max(1, (bitLength + 3) / 4);
                return "0x" + (value & all).ToString("X").TrimStart('0').PadLeft(digits, '0');
            }
        }
    }

    public class ValueInfoProperties
    {
        public ValueInfoCommand Command { get; set; }

        public bool IsCommand { get { return Command != null; } }

        public bool ReadOnly { get; set; }

        public bool IsAuto { get; set; }

        public bool SupportAuto { get; set; }
    }

    public class ValueInfoCommand
    {
        public enum eCommandType
        {
            kUseFunction
        }

        public ValueInfoCommand(eCommandType commandType)
        {
            CommandType = commandType;
        }

        public eCommandType CommandType { get; private set; }
    }

    public static class MultiValueUtil
    {
        /// <summary>A value of the width that the bit length asks for.</summary>
        public static MVValue NewValue(ulong value, int bitLength)
        {
            return MVValueParse.ParseValue(value.ToString(CultureInfo.InvariantCulture), MVValueFormat.eNumeric, bitLength);
        }
    }
}
