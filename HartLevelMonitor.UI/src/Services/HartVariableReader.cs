/*
 * Reads a set of HART device variables in as few requests as possible and returns their values and
 * unit codes keyed by parameter code. ReadAsync maps parameter codes to device variable codes,
 * drops duplicates and packs them four per ReadDeviceVariables request. The requests go out one
 * after another under a semaphore, so concurrent calls on the same reader do not interleave. Each
 * reply is split into six-byte slots whose values are stored under the parameter code. A group
 * that fails is skipped, so the result can hold fewer codes than requested; only cancellation
 * propagates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.Core;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Services
{
    public sealed class HartVariableReadResult
    {
        public HartVariableReadResult(Dictionary<int, float> values, Dictionary<int, byte> unitCodes)
        {
            Values = values;
            UnitCodes = unitCodes;
        }

        public Dictionary<int, float> Values { get; }
        public Dictionary<int, byte> UnitCodes { get; }
    }

    public sealed class HartVariableReader
    {
        /// <summary>
        /// Pause between consecutive requests; it is not applied after the last group.
        /// </summary>
        private const int InterGroupDelayMs = 75;
        private const int VarsPerCommand = 4;

        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<HartVariableReadResult> ReadAsync(
            HartSerialDriver driver,
            byte[] deviceAddress,
            IEnumerable<int> paramCodes,
            CancellationToken cancellationToken = default)
        {
            var values = new Dictionary<int, float>();
            var unitCodes = new Dictionary<int, byte>();

            var varCodes = paramCodes
                .Select(HartParameterDefinitions.ToDeviceVarCode)
                .Distinct()
                .ToList();

            if (varCodes.Count == 0)
                return new HartVariableReadResult(values, unitCodes);

            // Lets the parser ignore padding slots and any variable the device returns that was
            // not requested.
            var neededSet = new HashSet<byte>(varCodes);
            var groups = PackVarCodes(varCodes);

            // Taken after the empty-input return, so an empty request never waits.
            await _semaphore.WaitAsync(cancellationToken);
            try
            {
                for (var i = 0; i < groups.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Each group gets its own 2000 ms timeout.
                        var response = await driver.SendCommandAsync(
                            HartCommand.ReadDeviceVariables,
                            deviceAddress,
                            groups[i],
                            2000,
                            cancellationToken);

                        if (response?.Data != null && response.Data.Length > 0)
                        {
                            ParseGroupResponse(response.Data, neededSet, values, unitCodes);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown; any other failure of this group is swallowed
                        // so the remaining groups are still read.
                        throw;
                    }
                    catch
                    {
                    }

                    if (i < groups.Count - 1)
                        await Task.Delay(InterGroupDelayMs, cancellationToken);
                }
            }
            finally
            {
                _semaphore.Release();
            }

            return new HartVariableReadResult(values, unitCodes);
        }

        /// <summary>
        /// Splits codes into fixed four-byte groups and pads the last with 0; e.g. six codes give
        /// [c1,c2,c3,c4] and [c5,c6,0,0].
        /// </summary>
        private static List<byte[]> PackVarCodes(List<byte> varCodes)
        {
            var groups = new List<byte[]>();
            for (var i = 0; i < varCodes.Count; i += VarsPerCommand)
            {
                var group = new byte[VarsPerCommand];
                for (var j = 0; j < VarsPerCommand; j++)
                {
                    var idx = i + j;
                    group[j] = idx < varCodes.Count ? varCodes[idx] : (byte)0;
                }
                groups.Add(group);
            }
            return groups;
        }

        private static void ParseGroupResponse(
            byte[] data,
            HashSet<byte> neededVarCodes,
            Dictionary<int, float> values,
            Dictionary<int, byte> unitCodes)
        {
            // Each slot is six bytes: variable code, unit code, then a four-byte float. Parsing
            // stops at the first slot whose last byte lies past the data.
            for (var i = 0; i < VarsPerCommand; i++)
            {
                var pos = i * 6;
                if (pos + 5 >= data.Length) break;

                var varCode = data[pos];
                var unitCode = data[pos + 1];

                if (!neededVarCodes.Contains(varCode))
                    continue;

                // Value bytes starting 7F A0 mark an invalid reading, which is stored as 0
                // together with its unit code; NaN and infinity are also stored as 0.
                var isInvalid = data[pos + 2] == 0x7F && data[pos + 3] == 0xA0;
                var value = 0f;

                if (!isInvalid)
                {
                    // Reorders the four value bytes for BitConverter, whose input is read from
                    // offset 0 of the returned array.
                    var swapped = HartEndian.ReverseIfNeeded(data, pos + 2, 4);
                    value = BitConverter.ToSingle(swapped, 0);
                    if (float.IsNaN(value) || float.IsInfinity(value))
                        value = 0f;
                }

                var paramCode = HartParameterDefinitions.ToParamCode(varCode);
                // Variable codes with no positive parameter code are dropped; a later slot for the
                // same parameter overwrites an earlier one.
                if (paramCode > 0)
                {
                    values[paramCode] = value;
                    unitCodes[paramCode] = unitCode;
                }
            }
        }

        public void Dispose()
        {
            _semaphore.Dispose();
        }
    }
}
