namespace DrareTor.Studio.Services.Preview;

/// <summary>A preview that could not be produced, with the stage of the pipeline that failed.</summary>
public sealed class ScreenPreviewException : Exception
{
    public ScreenPreviewException(string stage, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Stage = stage;
    }

    /// <summary>surface, prepare, scene or capture.</summary>
    public string Stage { get; }
}
