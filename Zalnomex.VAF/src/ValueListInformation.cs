/*
 * Describes a value list by its singular and plural names, alias and item texts, and whether new
 * values may be added, which is false unless stated.
 */
using System.Collections.Generic;

namespace Zalnomex.VAF
{
    public class ValueListInformation
    {
        public string NameSingular { get; private set; }
        public string NamePlural { get; private set; }

        public List<string> Items { get; private set; }
        public string Alias { get; private set; }

        public bool AllowAddingNewValues { get; private set; }
        public ValueListInformation(string nameSingular, string namePlural, List<string> items, string alias, bool allowAddingNewValues = false)
        {
            NameSingular = nameSingular;
            NamePlural = namePlural;
            // Keeps the caller's list object, so later changes to that list show in Items.
            Items = items;
            Alias = alias;
            AllowAddingNewValues = allowAddingNewValues;
        }
        private ValueListInformation()
        {
            
        }
    }
}
