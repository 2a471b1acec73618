/*
 * Contract that returns configuration key/value string pairs wrapped in a Response, and checks
 * whether a folder path is writable.
 */
using System;
using System.Collections.Generic;
using RenvaVik.Common.Models;

namespace RenvaVik.Common.Interfaces
{
    public interface IServicesRequestParser
    {
        Response<List<KeyValuePair<String, String>>> GetConfigs();
        bool HasWriteAccessToFolder(String folderPath);
    }
}
