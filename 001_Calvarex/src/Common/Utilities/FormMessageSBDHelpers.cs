/*
 * Turns a form field value into the bytes sent for it, choosing the encoding from the field's
 * type: big-endian 8-byte doubles and longs, one byte for checkboxes and dropdowns, six packed
 * position bytes through Util, or ASCII text. A null value, or a type that matches no branch,
 * gives null.
 */
using System;
using System.Linq;
using Calvarex.Common.REST;
using Newtonsoft.Json.Linq;

namespace Calvarex.Common.Utilities
{
    public static class FormMessageSBDHelpers
    {
        public static byte[] GetFieldByteValue(FormMessageTemplateField field, object value)
        {
            if (value == null) return null;

            // These casts unbox, so value must hold exactly the expected type: a double for
            // Number, a long for the time-based types, a bool for Checkbox and an int for
            // Dropdown. Any other boxed type throws InvalidCastException.
            if (field.FieldType == FormMessageTemplateField.FieldTypeValue.Number)
                return DoubleToBytes((double)value);
            else if (field.FieldType == FormMessageTemplateField.FieldTypeValue.Date ||
                     field.FieldType == FormMessageTemplateField.FieldTypeValue.DateTime ||
                     field.FieldType == FormMessageTemplateField.FieldTypeValue.Time ||
                     field.FieldType == FormMessageTemplateField.FieldTypeValue.Duration)
                return Int64ToBytes((long)value);
            else if (field.FieldType == FormMessageTemplateField.FieldTypeValue.Checkbox)
                return new byte[] { (bool)value ? (byte)0x01 : (byte)0x00 };
            else if (field.FieldType == FormMessageTemplateField.FieldTypeValue.Dropdown)
            {
                byte[] result = BitConverter.GetBytes((int)value);

                // After the reverse the bytes are big-endian, so Last() is the least significant
                // byte, and only that byte is kept; for example 300 (0x0000012C) becomes 0x2C.
                if (BitConverter.IsLittleEndian)
                    result = result.Reverse().ToArray();

                return new byte[]{ result.Last() };
            }
            else if (field.FieldType == FormMessageTemplateField.FieldTypeValue.CalvarexLong)
                return CalvarexLongToBytes(value as JObject);
            else if (field.FieldType == FormMessageTemplateField.FieldTypeValue.Text ||
                     field.FieldType == FormMessageTemplateField.FieldTypeValue.DeviceSerialNumber ||
                     field.FieldType == FormMessageTemplateField.FieldTypeValue.AircraftName)
                return StringToBytes(value as string);

            return null;
        }

        public static byte[] DoubleToBytes(double value)
        {
            byte[] b = System.BitConverter.GetBytes(System.BitConverter.DoubleToInt64Bits(value));

            // Reversing on little-endian hosts gives big-endian IEEE 754 bytes, sign and exponent
            // first, whatever the host order.
            if (!BitConverter.IsLittleEndian)
                return b;

            Array.Reverse(b);
            return b;
        }

        public static byte[] Int64ToBytes(long value)
        {
            byte[] b = BitConverter.GetBytes(value);

            if (!BitConverter.IsLittleEndian)
                return b;

            // Uses the same big-endian order as DoubleToBytes, so 1 becomes seven 0x00 bytes
            // followed by 0x01.
            Array.Reverse(b);

            return b;
        }

        /// <summary>
        /// The JObject must hold "calbefen" and "longitude" values, and the result is 6 bytes.
        /// </summary>
        public static byte[] CalvarexLongToBytes(JObject value)
        {
            return Util.CalvarexLongTo6BytePositionFormat((double)value.GetValue("calbefen"), (double)value.GetValue("longitude"));
        }

        public static byte[] StringToBytes(string value)
        {
            // One byte per character; characters outside ASCII are replaced by '?'.
            return System.Text.ASCIIEncoding.ASCII.GetBytes(value);
        }
    }
}
