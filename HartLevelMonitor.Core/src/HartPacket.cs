/*
 * Builds and parses HART frames. ToByteArray writes the preamble, delimiter, address, command,
 * byte count and data, then an XOR checksum over everything after the preamble, which it also
 * stores in Checksum. FromByteArray skips leading 0xFF bytes, reads the same fields back and keeps
 * the trailing checksum byte without verifying it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HartLevelMonitor.Core
{
    /// <summary>
    /// Реализация HART коммуникации
    /// </summary>
    public class HartPacket
    {
        public byte[] Preamble { get; set; } = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        public byte StartDelimiter { get; set; }
        public byte[] Address { get; set; } = new byte[5];
        public byte Command { get; set; }
        public byte DataCount { get; set; }
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public byte Checksum { get; set; }

        public byte[] ToByteArray()
        {
            var bytes = new List<byte>();
            bytes.AddRange(Preamble);
            bytes.Add(StartDelimiter);
            
            // Для основного мастера с длинным адресом добавляем адрес
            if (StartDelimiter == 0x82) // Primary master with long address
            {
                // Only delimiter 0x82 writes the five address bytes; a short-frame delimiter writes
                // the one-byte polling address from Address[0].
                bytes.AddRange(Address);
            }
            else if ((StartDelimiter & 0x80) == 0)
            {
                // A delimiter with the top bit clear writes the one-byte address from Address[0].
                // A top-bit delimiter other than 0x82 writes no address bytes at all.
                bytes.Add(Address[0]);
            }
            
            bytes.Add(Command);
            bytes.Add(DataCount);
            
            if (Data.Length > 0)
            {
                bytes.AddRange(Data);
            }

            // Рассчитываем контрольную сумму
            Checksum = CalculateChecksum(bytes.Skip(Preamble.Length).ToArray());
            bytes.Add(Checksum);

            return bytes.ToArray();
        }

        public static HartPacket FromByteArray(byte[] data)
        {
            var packet = new HartPacket();
            int index = 0;

            // Пропускаем preamble
            while (index < data.Length - 1 && data[index] == 0xFF)
            {
                index++;
            }

            // Empty, one-byte and all-0xFF input throws here. A frame too short for the fields
            // that follow fails later with an index or copy exception.
            if (index >= data.Length - 1)
                throw new ArgumentException("Неверный формат пакета");

            packet.StartDelimiter = data[index++];

            // Проверяем есть ли адрес
            if ((packet.StartDelimiter & 0x80) != 0)
            {
                // Any delimiter with the top bit set reads five address bytes, which matches the
                // 0x82 frames written by ToByteArray.
                Array.Copy(data, index, packet.Address, 0, 5);
                index += 5;
            }
            else
            {
                packet.Address[0] = data[index++];
            }

            packet.Command = data[index++];
            packet.DataCount = data[index++];

            if (packet.DataCount > 0)
            {
                packet.Data = new byte[packet.DataCount];
                Array.Copy(data, index, packet.Data, 0, packet.DataCount);
                index += packet.DataCount;
            }

            if (index < data.Length)
            {
                // The checksum is stored but not compared, and it stays 0 when the byte is
                // missing.
                packet.Checksum = data[index];
            }

            return packet;
        }

        private static byte CalculateChecksum(byte[] data)
        {
            byte checksum = 0x00;
            foreach (var b in data)
            {
                // XOR of all bytes, so for example { 0x02, 0x80, 0x00 } gives 0x82.
                checksum ^= b;
            }
            return checksum;
        }

    }
}
