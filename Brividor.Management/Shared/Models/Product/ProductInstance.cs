/*
 * A product instance with its links, representatives, version and environment, plus static
 * per-type lookups for cache use and maintenance notification recipients.
 */
using System;
using System.Collections.Generic;
using Brividor.Management.Shared.Models.Enums;
using System.ComponentModel.DataAnnotations;
using Brividor.Management.Shared.Models.ManagedService;
using Brividor.Management.Shared.Models.Product;

namespace Brividor.Management.Shared.Models.Product
{
    public class ProductInstance
    {
        public int Id { get; set; }

        public int ClientId { get; set; }
        [Required]
        public Guid UniqueId { get; set; }
        [Required]
        public string Name { get; set; }

        [Required]
        public string DisplayName { get; set; }
        [Required]
        public string RouteValue { get; set; }
        [Required]
        public PRODUCT_TYPE Type { get; set; }


        /// <summary>
        /// [Required] on a bool always passes validation because it can't be null.
        /// </summary>
        [Required]
        public bool IsASP { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string Description { get; set; }        
        [Required(AllowEmptyStrings = true)]
        public string WikiLink { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string SharepointLink { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string URL { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string SupportRep { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string ImplementationRep { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string Version { get; set; }
        [Required]
        public ENVIRONMENT Environment {get;set; }

        public bool IsDisconnected { get; set; }
    }

    public static class PRODUCT_TYPE_EXTENSION
    {
        /// <summary>
        /// A plain static method, not an extension. It returns true for exactly four product types
        /// and false for all others.
        /// </summary>
        public static bool IsCacheBased(PRODUCT_TYPE type)
        {
            switch (type)
            {
                case PRODUCT_TYPE.LABWORKS:
                case PRODUCT_TYPE.ION:
                case PRODUCT_TYPE.EMPI:
                case PRODUCT_TYPE.INTEGRATION_CLOUD:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// An extension method that always returns a one-element array, so callers never get an
        /// empty list. Types without their own mailbox fall through to a general support address.
        /// </summary>
        public static IEnumerable<string> GetMaintenanceNotificationDestinations(this PRODUCT_TYPE type)
        {
            switch (type)
            {
                case PRODUCT_TYPE.EMPI:
                    return new string[] { "ASP-Maintenance-EMPI@vendor.example" };
                case PRODUCT_TYPE.ION:
                    return new string[] { "ASP-Maintenance-ION@vendor.example" };
                case PRODUCT_TYPE.LABWORKS:
                    return new string[] { "ASP-Maintenance-LW@vendor.example" };
                case PRODUCT_TYPE.NTI_UO:
                    return new string[] { "ASP-Maintenance-NTI@vendor.example" };
                case PRODUCT_TYPE.PATIENT_PORTAL:
                    return new string[] { "ASP-Maintenance-PP@vendor.example" };
                case PRODUCT_TYPE.PUBLIC_HEALTH:
                    return new string[] { "ASP-Maintenance-PH@vendor.example" };
                case PRODUCT_TYPE.INTEGRATION_CLOUD:
                    return new string[] { "ASP-Maintenance-IC@vendor.example" };                
                default:
                    return new string[] { "support@vendor.example" };
            }
        }
    }

}
