/*
 * Holds a Hub's Guid and name as settable properties; ToString formats them as the name followed
 * by the Guid in parentheses.
 */
using MFiles.VAF.Configuration;
using System;

namespace Zalnomex.VAF.Classes.Model
{
    public class HubInfo
    {
        public System.Guid Identifier { get; set; }
        public string Name { get; set; }

        public HubInfo(Guid id, string name)
        {
            this.Identifier = id;
            this.Name = name;
        }

        public override string ToString()
        {
            return $"{Name} ({Identifier})";
        }
    }
}
