namespace DevCertManager.Services.Ca;

/// <summary>Which of the two DEV CA certificates is meant.</summary>
public enum CaKind
{
    /// <summary>The root CA.</summary>
    Root,
    /// <summary>The issuing CA.</summary>
    Issuing
}
