/*
 * Declares log levels, valued in order from NONE as 0 to INFO as 4.
 */
using System.Web;

namespace epswebapp.Filters
{
    enum LogLevel
    {
        NONE,
        ERROR,
        WARNING,
        DEBUG,
        INFO
    }
}
