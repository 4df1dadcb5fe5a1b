/*
 * Declares the device memory contract the UI relies on: asynchronous read and write of a memory
 * parameter, each returning a bool and taking a string callback, plus conversion of entered text
 * to bytes and validation.
 */
using HartLevelMonitor.Core;

namespace HartLevelMonitor.UI.Services;

/// <summary>Чтение и запись параметров памяти прибора, преобразование и проверка вводимых значений.</summary>
public interface IHartMemoryService
{
    Task<bool> ReadMemoryParameterAsync(DeviceMemoryParameter parameter, Action<string> logAction);

    Task<bool> WriteMemoryParameterAsync(DeviceMemoryParameter parameter, byte[] valueBytes, Action<string> logAction);

    byte[] ConvertValueToBytes(string valueStr, string type, int size);

    bool ValidateParameterValue(DeviceMemoryParameter parameter, string valueStr, out string errorMessage);
}
