namespace ProjectFlow.Agent.Services;

/// <summary>
/// Resultado de uma chamada à API do ProjectFlow: sucesso ou a mensagem de erro.
/// </summary>
public readonly struct ApiCallResult
{
    /// <summary>
    /// Private so results are built only through Ok or Fail, keeping Error null exactly when
    /// Success is true.
    /// </summary>
    private ApiCallResult(bool success, string? error)
    {
        Success = success;
        Error = error;
    }

    public bool Success { get; }

    public string? Error { get; }

    public static ApiCallResult Ok() => new(true, null);

    public static ApiCallResult Fail(string error) => new(false, error);
}
