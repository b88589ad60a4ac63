namespace gardenor_control_service.Components;

/// <summary>
/// Interface that describes the basic functions and properties of an object that should be managed.
/// </summary>
public interface IGTManagedComponent
{
    /// <summary>
    /// The name of the exe file with extention.
    /// </summary>
    public string ExeName { get; }

    /// <summary>
    /// Indicates if the component is running.
    /// </summary>
    public bool IsRunning { get; }

    /// <summary>
    /// The name of the object to be managed.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The path to the folder under main directory, where the exe is.
    /// </summary>
    public string SoftwarePath { get; }

    /// <summary>
    /// The file name of the software that updates this software.
    /// </summary>
    public string UpdateExeName { get; }

    /// <summary>
    /// Refreshes the status of the component.
    /// </summary>
    public void Refresh();

    /// <summary>
    /// Starts the software.
    /// </summary>
    public void Start();

    /// <summary>
    /// Stops the software.
    /// </summary>
    public void Stop();
}
