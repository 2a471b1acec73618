/*
 * Web API contract for reading the service's defaults as key-value pairs and changing one of them.
 */
using System.Collections.Generic;
using RenvaVik.Common.Models;

namespace RenvaVik.WebApi.Controller
{
    public interface IServicesController
    {
        Response<List<KeyValuePair<string, string>>> GetSPSDefaults();
        Response<string> ChangeSPSDefault(KeyValuePair<string, string> SPSDefaultValue);
    }
}
