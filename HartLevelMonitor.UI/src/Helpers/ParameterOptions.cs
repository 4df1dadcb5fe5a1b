namespace HartLevelMonitor.UI.Helpers;

/// <summary>Элемент списка выбора: подпись и значение, которое пишется в прибор.</summary>
public interface IParameterOption
{
    string Text { get; }

    object? Value { get; }
}

/// <summary>Тип значения поля параметра.</summary>
public enum ParameterValueType
{
    Float,
    Byte,
    SByte,
    String,
}
