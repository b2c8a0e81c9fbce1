namespace DallaRex.Core.Enums;

/// <summary>Tema vizuală a aplicației.</summary>
public enum AppTheme
{
    Dark,
    Light
}

/// <summary>Limba interfeței.</summary>
public enum AppLanguage
{
    Romanian,
    English
}
