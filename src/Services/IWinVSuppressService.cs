namespace WelriDor.Services;

public interface IWinVSuppressService : IDisposable
{
    bool IsActive { get; }

    /// <summary>Win+V intercepté à la place d'Explorer ; l'app ouvre l'overlay.</summary>
    event EventHandler? WinVPressed;

    void Start();

    void Stop();

    /// <summary>Suspend l'interception de Win+V (capture d'un raccourci).</summary>
    void Pause();

    /// <summary>Reprend l'interception de Win+V et réenregistre le raccourci si besoin.</summary>
    void Resume();
}
