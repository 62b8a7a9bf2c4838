/*
 * Three server response kinds, explicitly numbered from zero, so valid is the default.
 */
namespace License_Manager
{
    enum ServerResponseType
    {
        valid = 0,
        invalid = 1,
        multiLicense = 2
    }
}
