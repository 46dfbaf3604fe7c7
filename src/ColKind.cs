namespace MidaLix.Views;

/// <summary>How a <see cref="Column{T}"/> draws its value.</summary>
public enum ColKind
{
    /// <summary>Plain text.</summary>
    Text,
    /// <summary>Bold text with the column's Sub line under it.</summary>
    Primary,
    /// <summary>A rounded chip.</summary>
    Pill,
}
