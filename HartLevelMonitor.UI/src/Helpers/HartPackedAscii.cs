using System;
using System.Text;

namespace HartLevelMonitor.UI.Helpers
{
    /// <summary>
    /// Упаковка/распаковка строк в 6-битный packed ASCII (HART Universal Command 21/22).
    /// 
    /// Алфавит (64 символа):
    ///   "@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\]^_ !\"#$%&'()*+,-./0123456789:;<=>?"
    /// 
    /// 4 символа кодируются в 3 байта (24 бита):
    ///   byte0 = (index0 &lt;&lt; 2) | (index1 &gt;&gt; 4)
    ///   byte1 = ((index1 &amp; 0x0F) &lt;&lt; 4) | (index2 &gt;&gt; 2)
    ///   byte2 = ((index2 &amp; 0x03) &lt;&lt; 6) | index3
    /// </summary>
    public static class HartPackedAscii
    {
        /// <summary>
        /// A character's position in this string is its 6-bit code, so the order must not change.
        /// Exactly 64 characters keep every code 0..63 valid. Lowercase letters are not in it.
        /// </summary>
        private const string Alphabet = "@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_ !\"#$%&'()*+,-./0123456789:;<=>?";

        /// <summary>
        /// Распаковывает байты packed ASCII в строку.
        /// </summary>
        /// <param name="data">Массив байт (packed ASCII).</param>
        /// <param name="offset">Смещение в массиве.</param>
        /// <param name="byteLength">Количество байт для распаковки (должно быть кратно 3).</param>
        /// <returns>Распакованная строка.</returns>
        public static string Decode(byte[] data, int offset, int byteLength)
        {
            // Bad arguments yield an empty string instead of an exception.
            if (data == null || byteLength <= 0 || offset < 0 || offset + byteLength > data.Length)
                return string.Empty;

            // Каждые 3 байта → 4 символа
            int charCount = (byteLength / 3) * 4;
            var chars = new char[charCount];
            int charIndex = 0;

            // Only whole 3-byte groups are read. With byteLength 7, the last byte is ignored and 8
            // characters result.
            for (int i = 0; i + 2 < byteLength; i += 3)
            {
                byte b0 = data[offset + i];
                byte b1 = data[offset + i + 1];
                byte b2 = data[offset + i + 2];

                // Example: the bytes 0x04 0x20 0xC4 give indices 1, 2, 3 and 4, that is "ABCD".
                int i0 = (b0 >> 2) & 0x3F;
                int i1 = ((b0 & 0x03) << 4) | ((b1 >> 4) & 0x0F);
                int i2 = ((b1 & 0x0F) << 2) | ((b2 >> 6) & 0x03);
                int i3 = b2 & 0x3F;

                chars[charIndex++] = IndexToChar(i0);
                chars[charIndex++] = IndexToChar(i1);
                chars[charIndex++] = IndexToChar(i2);
                chars[charIndex++] = IndexToChar(i3);
            }

            // Убираем завершающие нули и пробелы
            string result = new string(chars, 0, charIndex);
            // Trailing spaces are removed. This drops the padding added by Encode, and also any
            // spaces that really ended the text.
            return result.TrimEnd('\0', ' ');
        }

        /// <summary>
        /// Упаковывает строку в packed ASCII (6-битный алфавит).
        /// Дополняет строку пробелами до длины, кратной 4.
        /// </summary>
        /// <param name="text">Строка для упаковки.</param>
        /// <param name="byteLength">Требуемая длина в байтах (должна быть кратна 3).</param>
        /// <returns>Массив байт длины byteLength.</returns>
        public static byte[] Encode(string text, int byteLength)
        {
            if (byteLength % 3 != 0)
                throw new ArgumentException("Длина packed ASCII должна быть кратна 3.", nameof(byteLength));

            int requiredChars = (byteLength / 3) * 4;

            if (text == null)
                text = string.Empty;

            // Обрезаем или дополняем строку
            if (text.Length > requiredChars)
                text = text.Substring(0, requiredChars);

            // Space padding makes a short text fill every group, so "ABC" in 3 bytes is packed as
            // "ABC ".
            text = text.PadRight(requiredChars, ' ');

            byte[] result = new byte[byteLength];
            int resultIndex = 0;

            for (int i = 0; i < requiredChars; i += 4)
            {
                // Any character outside the alphabet, lowercase letters included, is packed as a
                // space.
                int i0 = CharToIndex(text[i]);
                int i1 = CharToIndex(text[i + 1]);
                int i2 = CharToIndex(text[i + 2]);
                int i3 = CharToIndex(text[i + 3]);

                // "ABCD" (indices 1, 2, 3, 4) packs to 0x04 0x20 0xC4, the reverse of the Decode
                // example.
                result[resultIndex++] = (byte)((i0 << 2) | ((i1 >> 4) & 0x03));
                result[resultIndex++] = (byte)(((i1 & 0x0F) << 4) | ((i2 >> 2) & 0x0F));
                result[resultIndex++] = (byte)(((i2 & 0x03) << 6) | (i3 & 0x3F));
            }

            return result;
        }

        /// <summary>
        /// Распаковка обычного Latin-1 текста (для Universal Command 20 «Long Tag»).
        /// </summary>
        public static string DecodeLatin1(byte[] data, int maxLen)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            int len = Math.Min(maxLen, data.Length);
            // Reads from the start of the array. Bytes past maxLen are ignored, and trailing zeros
            // and spaces are trimmed.
            return Encoding.Latin1.GetString(data, 0, len).TrimEnd('\0', ' ');
        }

        /// <summary>
        /// Упаковка в Latin-1 (для Long Tag).
        /// </summary>
        public static byte[] EncodeLatin1(string text, int byteLength)
        {
            if (text == null)
                text = string.Empty;

            byte[] encoded = Encoding.Latin1.GetBytes(text);
            byte[] result = new byte[byteLength];
            // Text longer than byteLength is cut. Past the text the array stays zero-filled, and
            // DecodeLatin1 trims those zeros again.
            Array.Copy(encoded, result, Math.Min(encoded.Length, byteLength));
            return result;
        }

        private static char IndexToChar(int index)
        {
            if (index < 0 || index >= Alphabet.Length)
                return '?';
            return Alphabet[index];
        }

        private static int CharToIndex(char ch)
        {
            int idx = Alphabet.IndexOf(ch);
            return idx >= 0 ? idx : Alphabet.IndexOf(' '); // пробел по умолчанию
        }
    }
}
