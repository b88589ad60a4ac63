/*
 * Carries a shutdown's error message and its time as a string.
 */
namespace Shared.Info;

public class GTShutdownInfoDto
{
    public string ErrorMessage { get; set; }
    public string ShutDownTime { get; set; }
}
