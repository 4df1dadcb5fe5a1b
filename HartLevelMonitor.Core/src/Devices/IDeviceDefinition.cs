namespace HartLevelMonitor.Core.Devices
{
    /// <summary>
    /// Сведения о конкретном модельном типе прибора — поставщик идентификационных
    /// байтов, отображаемое имя и файл конфигурации. Добавление нового модельного
    /// ряда означает только реализацию этого интерфейса и регистрацию через
    /// <see cref="DeviceRegistry"/>: сам протокол и интерфейс остаются без изменений.
    /// </summary>
    public interface IDeviceDefinition
    {
        /// <summary>
        /// Kind is the lookup key in DeviceRegistry and must be unique there. The titles chain in
        /// each implementer: TypeLabel returns WindowTitle, which returns DisplayName. Overriding
        /// WindowTitle therefore also changes TypeLabel. For UrmDeviceDefinition the type label
        /// becomes the full name. UltraBuoyDeviceDefinition overrides TypeLabel back to the short
        /// name.
        /// </summary>
        DeviceKind Kind { get; }

        /// <summary>Короткое имя, видно на индикаторе и в логе.</summary>
        string DisplayName { get; }

        /// <summary>
        /// Полное имя, которое выводится как заголовок окна. По умолчанию совпадает
        /// с <see cref="DisplayName"/>, но для серий УРМ и буйковых уровнемеров
        /// удобнее держать короткое обозначение рядом с расшифровкой.
        /// </summary>
        string WindowTitle { get; }

        /// <summary>
        /// Короткая подпись типа оборудования.
        /// По умолчанию совпадает с <see cref="WindowTitle"/>; буйковой
        /// линейке выделено отдельное имя.
        /// </summary>
        string TypeLabel { get; }

        /// <summary>Наименование производителя.</summary>
        string ManufacturerName { get; }

        /// <summary>Имя файла конфигурации (DCF) в каталоге с программой; <c>null</c>, если конфигурации нет.</summary>
        string? DefaultDcfFileName { get; }

        /// <summary>Ожидаемый код производителя в адресном поле или <c>null</c>, если адрес ещё не выпущен.</summary>
        byte? ExpectedManufacturerId { get; }

        /// <summary>Ожидаемый тип устройства или <c>null</c>, если адрес ещё не выпущен.</summary>
        byte? ExpectedDeviceType { get; }

        /// <summary>
        /// Подтверждает, относится ли ответ на команду 0 именно к этой модели,
        /// а не просто к какому-либо производителю. Это различение нужно потому,
        /// что некоторые вендоры используют разные коды устройств внутри одного
        /// адресного пространства производителя.
        /// </summary>
        bool Matches(byte[] cmd0Address);
    }
}
