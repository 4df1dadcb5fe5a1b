using System;

namespace HartLevelMonitor.Core
{
    /// <summary>
    /// Переворот порядка байт для чтения float из HART-буфера.
    /// На little-endian хосте байты переворачиваются, на big-endian копируются как есть.
    /// </summary>
    public static class HartEndian
    {
        public static byte[] ReverseIfNeeded(byte[] data, int offset, int length)
        {
            return ReverseIfNeeded(data, offset, length, BitConverter.IsLittleEndian);
        }

        /// <summary>
        /// On a little-endian host, {0x41, 0xAE, 0x00, 0x00} becomes {0x00, 0x00, 0xAE, 0x41},
        /// which BitConverter.ToSingle then reads as 21.75. offset + length must not exceed
        /// data.Length.
        /// </summary>
        public static byte[] ReverseIfNeeded(byte[] data, int offset, int length, bool hostIsLittleEndian)
        {
            var result = new byte[length];
            if (hostIsLittleEndian)
            {
                for (var i = 0; i < length; i++)
                    result[i] = data[offset + length - 1 - i];
            }
            else
            {
                Array.Copy(data, offset, result, 0, length);
            }
            return result;
        }
    }
}
