/*
 * Row shape of the SerializedEvents table: auto-increment Id, JSON text Data and insertion
 * Timestamp.
 */
using System;

namespace Brividor.Management.Client.Core.Model
{
    public class SerializedEvents
    {
        public int Id { get; set; }
        public String Data { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
