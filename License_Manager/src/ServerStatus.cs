/*
 * Four server status outcomes; Success is zero and therefore the enum's default value.
 */
namespace License_Manager
{
    enum ServerStatus
    {
        Success = 0,
        Timeout = 1,
        Error = 2,
        Failed = 3
    }
}
