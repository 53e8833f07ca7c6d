namespace DevCertManager.ViewModels;

/// <summary>A selectable value shown in a drop-down.</summary>
/// <typeparam name="T">Type of the value carried by the choice.</typeparam>
/// <param name="Value">Value handed over ultimately.</param>
/// <param name="Label">Text displayed to the user.</param>
internal sealed record Choice<T>(T Value, string Label);
