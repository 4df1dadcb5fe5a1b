namespace HartLevelMonitor.Core.Devices
{
    /// <summary>
    /// Тип оборудования, распознаётся по первым двум байтам ответа на команду 0.
    /// Members have no explicit values, so reordering them changes the stored numbers.
    /// </summary>
    public enum DeviceKind
    {
        /// <summary>Ещё не выполнялось опознание.</summary>
        Unknown,

        /// <summary>Ультразвуковой расходомер-счётчик УРМ (DCF ещё не выпущен).</summary>
        Urm,

        /// <summary>Кроне-Автоматика Ультрафлекс-1300.</summary>
        UltraFlex1300,

        /// <summary>Уровнемер буйкового типа «УЛЬТРАБУЙ» (адреса HART пока не выпущены).</summary>
        UltraBuoy,
    }
}
