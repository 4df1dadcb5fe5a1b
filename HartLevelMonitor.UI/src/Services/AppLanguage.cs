/*
 * Choice of interface language: Russian or English.
 */
namespace HartLevelMonitor.UI.Services;

/// <summary>Язык интерфейса.</summary>
public enum AppLanguage
{
    Russian,
    English,
}
