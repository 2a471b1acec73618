using System.ComponentModel.DataAnnotations;
using Brividor.Management.Shared.Models.Alerting;

namespace Brividor.Management.Shared.Models
{
}
