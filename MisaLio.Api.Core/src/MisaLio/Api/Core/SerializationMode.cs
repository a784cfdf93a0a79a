/*
 * Chooses XML or JSON output, and COM clients can also see it.
 */
using System.Runtime.InteropServices;

namespace MisaLio.Api.Core
{
    [ComVisible(true)]
    public enum SerializationMode
    {
        XML,
        JSON
    }
}
