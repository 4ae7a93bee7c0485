/*
 * Describes a class by name, alias and target object type alias, together with its associated
 * properties, and checks at construction that the name property is among them and required. The
 * name property is given either by alias or by ID, and whichever one is not given keeps its
 * default of "" or -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnomex.VAF
{
    public class ClassInformation
    {
        public string Name { get; private set; }

        public string NamePropertyAlias { get; private set; } = "";

        public int NamePropertyID { get; private set; } = -1;
        public string ClassAlias { get; private set; }

        public string TargetOTAlias { get; private set; }

        public List<AssociatedProperty> AssociatedProperties { get; private set; }

        public ClassInformation(string name, string classAlias, string namePropertyAlias, string targetOTAlias, List<AssociatedProperty> associatedProperties)
        {
            Name = name;
            ClassAlias = classAlias;
            // Throws a plain Exception when no associated property has this alias with IsRequired
            // true, so a name alias whose entry is optional fails; a null list fails inside Any
            // before this check.
            if (!associatedProperties.Any(x => (x.PropertyDefInformation.Alias == namePropertyAlias) && x.IsRequired == true)) { throw new Exception("The class' name property must be included in the associated properties ID list and must be required."); }
            NamePropertyAlias = namePropertyAlias;
            TargetOTAlias = targetOTAlias;
            AssociatedProperties = associatedProperties;
        }
        public ClassInformation(string name, string classAlias, int namePropertyID, string targetOTAlias, List<AssociatedProperty> associatedProperties)
        {
            Name = name;
            ClassAlias = classAlias;
            NamePropertyID = namePropertyID;
            if (!associatedProperties.Any(x => (x.PropertyDefInformation.PropertyDefID == namePropertyID) && x.IsRequired == true)) { throw new Exception("The class' name property must be included in the associated properties ID list and must be required."); }
            TargetOTAlias = targetOTAlias;
            AssociatedProperties = associatedProperties;
        }

        private ClassInformation() { }
    }
}
