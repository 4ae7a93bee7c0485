/*
 * Holds the singular and plural names and the alias of an object type, together with the alias and
 * optional name of its default property definition.
 */
namespace Zalnomex.VAF
{
    public class ObjectTypeInformation
    {
        public string NameSingular { get; private set; }
        public string NamePlural { get; private set; }
        public string Alias { get; private set; }
        public string DefaultPropertyDefAlias { get; private set; }

        public string DefaultPropertyDefName { get; private set; }

        /// <summary>
        /// When defaultPropertyDefName is omitted, DefaultPropertyDefName stays null, so readers
        /// must handle a missing name.
        /// </summary>
        public ObjectTypeInformation(string nameSingular, string namePlural, string alias, string defaultPropertyDefAlias, string defaultPropertyDefName = null)
        {
            NameSingular = nameSingular;
            NamePlural = namePlural;
            Alias = alias;
            DefaultPropertyDefAlias = defaultPropertyDefAlias;
            DefaultPropertyDefName = defaultPropertyDefName;
        }

        private ObjectTypeInformation()
        {
            
        }
    }
}
