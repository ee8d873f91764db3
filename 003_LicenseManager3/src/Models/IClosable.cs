/*
 * Closing handshake: RequestClose receives a callback that performs the close and returns a
 * boolean.
 */
using System;

namespace LicenseManager3.Models
{
    public interface IClosable
    {        
        bool RequestClose(Action confirmClose);
    }
}
