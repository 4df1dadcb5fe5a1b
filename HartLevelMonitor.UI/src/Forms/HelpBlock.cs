namespace HartLevelMonitor.UI.Forms;

/// <summary>
/// Базовый блок содержимого справки.
/// </summary>
internal abstract record HelpBlock;

/// <summary>
/// Блок заголовка.
/// </summary>
/// <param name="Text">Текст заголовка.</param>
internal sealed record HeaderBlock(string Text) : HelpBlock;
