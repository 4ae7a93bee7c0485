/*
 * Pairs a property definition with a flag saying whether a class requires it; ClassInformation
 * checks this flag for its name property.
 */
namespace Zalnomex.VAF
{
    public class AssociatedProperty
    {
        public bool IsRequired { get; set; }

        public PropertyDefInformation PropertyDefInformation { get; set; }


        public AssociatedProperty(bool isRequired, PropertyDefInformation propertyDefInformation)
        {
            IsRequired = isRequired;
            PropertyDefInformation = propertyDefInformation;
        }


    }
}
