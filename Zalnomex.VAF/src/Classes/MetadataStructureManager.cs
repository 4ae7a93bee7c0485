/*
 * Creates or reuses vault metadata structure from modeled descriptions, in a fixed order: object
 * types, value lists, plain property definitions, lookup property definitions, lookup filters,
 * then predefined classes. Each item is looked up by alias and created only when that lookup
 * returns -1, and both new and existing admin objects are collected in the private lists. The
 * order matters because later steps resolve earlier items by alias: lookup definitions target
 * value lists or object types, filters reference property definitions, and class updates attach
 * properties by alias. Value list items and alias-resolved lookup definitions get up to four
 * attempts, four seconds apart, which blocks the calling thread.
 */
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace Zalnomex.VAF.Classes
{
    /// <summary>
    /// This class contains all logic used for creating and updating metadata structure items used in the integration.
    /// </summary>
    class MetadataStructureManager : IMetadataStructureManager
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MetadataStructureManager(Vault vault)
        {
            // Every vault call in the class goes through this instance, so one manager works
            // against a single vault for its whole lifetime.
            Vault = vault;
        }

        /// <summary>
        /// This is the main method for this class. This method takes in a group of modeled items and adds any necessary items to the vault.
        /// </summary>
        public void CreateMetadataStructure(IEnumerable<ObjectTypeInformation> objectTypes, IEnumerable<ValueListInformation> valueLists, IEnumerable<PropertyDefInformation> propertyDefs, IEnumerable<LookupPropertyDefInformation> lookupPropertyDefs, IEnumerable<LookupPropertyDefFilterInformation> lookupPropertyDefFilters, IEnumerable<ClassInformation> classDefs)
        {

            // Object types come first so that lookup definitions and class updates further down
            // can resolve their aliases to these types.
            foreach (var objInfo in objectTypes)
            {
                // The ID fetched here is used only in the else branch, to load the admin object of
                // a type that already exists.
                var id = Vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemObjectType, objInfo.Alias, true);
                // Existence is checked with a second alias lookup through
                // MetadataStructureItemExists, which compares the same kind of result against -1.
                if (!this.MetadataStructureItemExists(MFMetadataStructureItem.MFMetadataStructureItemObjectType, objInfo.Alias))
                {
                    var objType = this.CreateNewObjectType(objInfo);
                    // New and existing object types go into the same list, so it ends up with one
                    // entry per requested type, not only the newly created ones.
                    createdObjectTypes.Add(objType);

                    //and update the name / applies to
                    Vault.ObjectTypeOperations.TryGetDefaultPropertyDefID(objType.ObjectType.ID, out int defaultPropDef);
                    // -1 means the new type has no default property definition; otherwise that
                    // definition gets the configured alias and, when one is given, a new name.
                    if (defaultPropDef != -1)
                    {
                        var propDef = Vault.PropertyDefOperations.GetPropertyDefAdmin(defaultPropDef);
                        // A new SemanticAliases object replaces the whole alias value, so any
                        // alias already on the default property definition is overwritten.
                        propDef.SemanticAliases = new SemanticAliases() { Value = objInfo.DefaultPropertyDefAlias };
                        if (!String.IsNullOrWhiteSpace(objInfo.DefaultPropertyDefName))
                        {
                            propDef.PropertyDef.Name = objInfo.DefaultPropertyDefName;
                        }
                        // Without this call the alias and name changes exist only on the local
                        // admin object and never reach the vault.
                        Vault.PropertyDefOperations.UpdatePropertyDefAdmin(propDef);
                    }
                }
                else
                {
                    createdObjectTypes.Add(Vault.ObjectTypeOperations.GetObjectTypeAdmin(id));
                }
            }

            // Value lists use the same alias rule, but the ID is compared with -1 directly instead
            // of going through MetadataStructureItemExists.
            foreach (var vlInfo in valueLists)
            {
                var id = Vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemValueList, vlInfo.Alias, true);
                if (id == -1)
                {
                    // CreateNewValueList also adds the list's items, so a slow or failing item add
                    // delays or aborts this whole loop.
                    createdValueLists.Add(CreateNewValueList(vlInfo));
                }
                else
                {
                    createdValueLists.Add(Vault.ValueListOperations.GetValueListAdmin(id));
                }
            }

            // Plain and lookup definitions share the property-def alias space, so an alias that
            // appears in both collections is created by this loop and only fetched by the next
            // one.
            foreach (var propDefInfo in propertyDefs)
            {
                var id = Vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, propDefInfo.Alias, true);
                if (id == -1)
                {
                    createdPropertyDefs.Add(CreateNewPropertyDefAdmin(propDefInfo));
                }
                else
                {
                    createdPropertyDefs.Add(Vault.PropertyDefOperations.GetPropertyDefAdmin(id));
                }
            }
            foreach (var propDefInfo in lookupPropertyDefs)
            {
                var id = Vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, propDefInfo.Alias, true);
                if (id == -1)
                {
                    createdLookupPropertyDefs.Add(CreateNewLookupPropertyDefAdmin(propDefInfo));
                }
                else
                {
                    createdLookupPropertyDefs.Add(Vault.PropertyDefOperations.GetPropertyDefAdmin(id));
                }
            }

            //update any filters
            foreach(var filterInfo in lookupPropertyDefFilters)
            {
                // These aliases are resolved after both property loops, so definitions created
                // there can be referenced by a filter.
                int lookupPropertyDefId = Vault.PropertyDefOperations.GetPropertyDefIDByAlias(filterInfo.LookupPropertyAlias);
                int targetPropertyDefId = Vault.PropertyDefOperations.GetPropertyDefIDByAlias(filterInfo.TargetPropertyAlias);

                var filter = new SearchConditions();
                SearchCondition theCondition = null;
                // For example, a LookupIsEmpty filter yields one condition comparing the target
                // property with an empty value of its own type; any other condition value leaves
                // theCondition null.
                if(filterInfo.Condition == LookupPropertyDefFilterInformation.FilterCondition.LookupIsEmpty)
                {
                    theCondition = GetEmptySearchCondition(Vault, targetPropertyDefId);
                }
                else if(filterInfo.Condition == LookupPropertyDefFilterInformation.FilterCondition.LookupIsNotEmpty)
                {
                    theCondition = GetNotEmptySearchCondition(Vault, targetPropertyDefId);
                }

                // With no condition, the empty SearchConditions collection is still written below,
                // which replaces any static filter the lookup definition had.
                if(theCondition != null)
                {
                    // Index -1 appends the condition to the end of the collection.
                    filter.Add(-1, theCondition);
                }

                // The definition is read and then fetched again by its ID; only the admin object
                // from the second call is changed and saved.
                var propDef = Vault.PropertyDefOperations.GetPropertyDef(lookupPropertyDefId);
                var theUpdate = Vault.PropertyDefOperations.GetPropertyDefAdmin(propDef.ID);
                // The whole static filter is replaced, not merged with conditions already on the
                // definition.
                theUpdate.PropertyDef.StaticFilter = filter;

                Vault.PropertyDefOperations.UpdatePropertyDefAdmin(theUpdate);

            }

            //add associated props to predefined classes (ie. "base document")
            foreach (var classDef in classDefs)
            {
                // Runs last because name properties and associated properties are resolved by
                // alias, which needs the definitions created above.
                UpdatePredefinedClass(classDef);
            }
        } 

        /// <summary>
        /// A method for adding an object type based on the required information for the integration.
        /// </summary>
        public ObjTypeAdmin CreateNewObjectType(ObjectTypeInformation objInfo)
        {
            // RealObjectType true is what separates this from CreateNewValueList, which builds the
            // same ObjTypeAdmin with it set to false.
            ObjTypeAdmin objType = new ObjTypeAdmin();
            objType.ObjectType.ShowCreationCommandInTaskPane = true;
            objType.ObjectType.NameSingular = objInfo.NameSingular;
            objType.ObjectType.NamePlural = objInfo.NamePlural;
            objType.SemanticAliases = new SemanticAliases() { Value = objInfo.Alias };
            objType.ObjectType.RealObjectType = true;
            objType.ObjectType.AllowAdding = true;

            // The new type copies the access control list of the object type with ID 0.
            var defaultAcl = Vault.ObjectTypeOperations.GetObjectType(0).AccessControlList;
            objType.ObjectType.AccessControlList = defaultAcl;

            // The admin object handed back by the vault carries the assigned ID, which the caller
            // needs to find the default property definition.
            return Vault.ObjectTypeOperations.AddObjectTypeAdmin(objType);
        }

        /// <summary>
        /// A method for adding a value list (aka valuelist/metadata card) based on the required information for the integration.
        /// </summary>
        public ObjTypeAdmin CreateNewValueList(ValueListInformation vlInfo)
        {
            // A value list is built as an ObjTypeAdmin with RealObjectType false, and AllowAdding
            // comes from the model instead of being forced on.
            ObjTypeAdmin objType = new ObjTypeAdmin();

            objType.ObjectType.NameSingular = vlInfo.NameSingular;
            objType.ObjectType.NamePlural = vlInfo.NamePlural;
            objType.SemanticAliases = new SemanticAliases() { Value = vlInfo.Alias };
            objType.ObjectType.RealObjectType = false;
            objType.ObjectType.AllowAdding = vlInfo.AllowAddingNewValues;

            var defaultAcl = Vault.ObjectTypeOperations.GetObjectType(0).AccessControlList;
            objType.ObjectType.AccessControlList = defaultAcl;

            // objType is reassigned to the returned admin because the item loop and the final
            // fetch need the ID the vault assigned.
            objType = Vault.ValueListOperations.AddValueListAdmin(objType);
            // Items are added one at a time in input order, each with its own attempt budget; an
            // item that fails every attempt ends the method and leaves the earlier items in the
            // list.
            foreach(var item in vlInfo.Items)
            {
                // At most four add calls are made per item, and a successful call breaks out of
                // the loop at once.
                var attempts = 4;
                var delaySeconds = 4;
                for (int i = 0; i < attempts; i++)
                {
                    // A fresh ValueListItem is built for each attempt rather than reused.
                    ValueListItem vlItem = new ValueListItem() { Name = item };

                    try
                    {
                        Vault.ValueListItemOperations.AddValueListItem(objType.ObjectType.ID, vlItem);
                        // Without this break a successful item would be added again on the next
                        // attempt.
                        break;

                    }
                    catch (Exception e)
                    {
                        // Only the last attempt (i == 3 when attempts is 4) rethrows, wrapping the
                        // original exception; earlier failures are swallowed and retried after a
                        // delay.
                        if (i == attempts - 1)
                        {
                            //if we've tried x times, fail and log message
                            throw new ExceptionWithLogMessage(
                                $"Failed to add value {item}" +
                                $" to value list {objType.SemanticAliases}",
                                e,
                                $"Failed to add value {item}" +
                                $" to value list {objType.SemanticAliases} : {e.Message}",
                                MFiles.VAF.Configuration.Logging.LogLevel.Error);
                        }
                        else
                        {
                            // Waits delaySeconds (4) between attempts, blocking this thread; four
                            // attempts allow up to three waits, about 12 seconds, before the final
                            // failure is rethrown.
                            System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(delaySeconds)).Wait();
                        }
                    }
                }
            }

            // The admin is read again after the items are added, so the caller gets the list as
            // the vault holds it, not the local object.
            return Vault.ValueListOperations.GetValueListAdmin(objType.ObjectType.ID);
        }

        /// <summary>
        /// A method for adding a property definition based on the required information for the integration.
        /// </summary>
        public PropertyDefAdmin CreateNewPropertyDefAdmin(PropertyDefInformation propDefInfo)
        {

            // Only name, data type, content type, searchability and alias are set; every other
            // setting keeps the default of a new PropertyDefAdmin.
            PropertyDefAdmin propDef = new PropertyDefAdmin();

            propDef.PropertyDef.Name = propDefInfo.Name;
            propDef.PropertyDef.DataType = propDefInfo.DataType;
            propDef.PropertyDef.ContentType = propDefInfo.ContentType;
            propDef.PropertyDef.ObjectsSearchableByThisProperty = true;
            propDef.SemanticAliases = new SemanticAliases() { Value = propDefInfo.Alias };

            return Vault.PropertyDefOperations.AddPropertyDefAdmin(propDef, null);
        }

        /// <summary>
        /// A method for adding a lookup property definition based on the required information for the integration.
        /// </summary>
        public PropertyDefAdmin CreateNewLookupPropertyDefAdmin(LookupPropertyDefInformation propDefInfo)
        {

            PropertyDefAdmin propDef = new PropertyDefAdmin();

            propDef.PropertyDef.Name = propDefInfo.Name;
            propDef.PropertyDef.DataType = propDefInfo.DataType;
            propDef.PropertyDef.ObjectsSearchableByThisProperty = true;
            propDef.SemanticAliases = new SemanticAliases() { Value = propDefInfo.Alias };
            // BasedOnValueList together with a ValueList ID makes this a lookup; its target can be
            // an object type or a value list, as the error text below also states.
            propDef.PropertyDef.BasedOnValueList = true;

            PropertyDefAdmin newProp = null;
            // A target ID other than -1 is used as is, with a single add call and no retry; -1
            // means the target is resolved through LookupTargetAlias.
            if (propDefInfo.LookupTargetID != -1)
            {
                propDef.PropertyDef.ValueList = propDefInfo.LookupTargetID;
                newProp = Vault.PropertyDefOperations.AddPropertyDefAdmin(propDef, null);
            }
            else
            {
                // Four tries with four-second waits give the target up to about 12 seconds to
                // become resolvable by alias before the last failure is rethrown.
                int tries = 4;
                int seconds = 4;
                for (int i = 0;i < tries; i++)
                {
                    try
                    {
                        // The alias lookup and the add both sit inside the try, so a failure in
                        // either one leads to a retry.
                        var valueListId = Vault.ValueListOperations.GetValueListIDByAlias(propDefInfo.LookupTargetAlias);
                        propDef.PropertyDef.ValueList = valueListId;
                        newProp = Vault.PropertyDefOperations.AddPropertyDefAdmin(propDef, null);
                    }
                    catch (Exception e)
                    {
                        if (i == tries-1)
                        {
                            throw new ExceptionWithLogMessage(
                                $"Failed to add new lookup property definition " +
                                $"with alias {propDefInfo.Alias} " +
                                $"targeting object type / value list with alias {propDefInfo.LookupTargetAlias}",
                                e, 
                                $"Failed to create lookup property definition for {propDefInfo.Alias}: {e.Message}",
                                MFiles.VAF.Configuration.Logging.LogLevel.Error);

                        }
                        else
                        {
                            System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(seconds)).Wait();
                            // continue skips the break below, so the loop ends early only after an
                            // attempt that did not throw.
                            continue;
                        }
                    }
                    // Reached only when the lookup and the add both succeeded.
                    break;
                }

                
            }

            // Both branches either assign newProp or throw, so reaching this point means an add
            // call returned.
            return newProp;
        }

        /// <summary>
        /// A method for updating a predefined class (ie "base document") based on the required information for the integration.
        /// </summary>
        public ObjectClass UpdatePredefinedClass(ClassInformation classInfo)
        {
            // The class is read, changed locally and written back in a single
            // UpdateObjectClassAdmin call.
            var objClassAdmin = this.GetObjectClassAdminToUpdate(classInfo);
            Vault.ClassOperations.UpdateObjectClassAdmin(objClassAdmin);

            // The class is read back after the update, so the caller sees the saved state.
            var objClass = Vault.ClassOperations.GetObjectClass(objClassAdmin.ID);
            return objClass;
        }

        /// <summary>
        /// A method for checking whether or not a particular metadata structure item exists (based on alias). Returns True if it exists
        /// </summary>
        public bool MetadataStructureItemExists(MFMetadataStructureItem structureItem, string alias)
        {
            // -1 is the not-found result, so any other ID counts as an existing item.
            return Vault.GetMetadataStructureItemIDByAlias(structureItem, alias, true) != -1;
        }

        /// <summary>
        /// This helper method takes in class information and returns the admin of the class to be updated.
        /// </summary>
        internal ObjectClassAdmin GetObjectClassAdminToUpdate(ClassInformation classInfo)
        {
            // The target object type is resolved by alias, so it has to be in the vault before its
            // classes can be updated.
            var targetObjTypeId = Vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemObjectType, classInfo.TargetOTAlias, true);

            var objClassesAdmin = Vault.ClassOperations.GetObjectClassesAdmin(targetObjTypeId);
            if (objClassesAdmin == null)
            {
                throw new Exception("No matching object classes found.");
            }

            ObjectClassAdmin objClassAdmin = null;
            ObjectClass objClass = null;
            foreach (ObjectClassAdmin oc in objClassesAdmin)
            {
                // Only predefined classes whose name matches exactly, with case, qualify; if
                // several match, the last one in the collection wins.
                if (oc.Name == classInfo.Name && oc.Predefined)
                {
                    objClassAdmin = oc;
                    objClass = Vault.ClassOperations.GetObjectClass(oc.ID);
                }
            }
            if (objClassAdmin == null || objClass == null)
            {
                throw new Exception("Object class was not set.");
            }

            // Overwrites the class's alias value with the single configured alias.
            objClassAdmin.SemanticAliases.Value = classInfo.ClassAlias;

            // A non-empty alias takes precedence over NamePropertyID, which is used only when the
            // alias is empty.
            if (classInfo.NamePropertyAlias != "")
            {
                objClassAdmin.NamePropertyDef = Vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, classInfo.NamePropertyAlias, true);
            }
            else
            {
                objClassAdmin.NamePropertyDef = classInfo.NamePropertyID;
            }

            // Starting from an empty collection and copying back only the kept entries drops every
            // existing association whose ID is 1025 or lower.
            objClassAdmin.AssociatedPropertyDefs = new AssociatedPropertyDefs();

            // add previous associated properties that are not built-in
            var nextInt = 1;
            // Associations are read from the ObjectClass, not the admin, and re-added with keys
            // counted from 1.
            foreach (AssociatedPropertyDef prop in objClass.AssociatedPropertyDefs)
            {
                if (prop.PropertyDef > 1025)
                {
                    // nextInt carries on into the next loop, so new associations continue the same
                    // key sequence.
                    objClassAdmin.AssociatedPropertyDefs.Add(nextInt, prop);
                    nextInt++;
                }
            }


            // and then add any additional properties for this object class
            foreach (var assocProp in classInfo.AssociatedProperties ?? new List<AssociatedProperty>())
            {
                // Each requested property is compared with every association collected so far,
                // including ones added in earlier iterations, so repeats within the input are
                // skipped too.
                bool foundPreviously = false;
                foreach (AssociatedPropertyDef prop in objClassAdmin.AssociatedPropertyDefs)
                {
                    //if it's an alias, so that we know for sure it'll be the int version of the id (0 literally sometimes...)
                    if (assocProp.PropertyDefInformation.Alias != "")
                    {
                        // The alias is resolved again for each existing association, which costs
                        // one vault lookup per comparison.
                        if (Vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, assocProp.PropertyDefInformation.Alias, true) == prop.PropertyDef)
                        {
                            foundPreviously = true;
                        }
                    }
                    else if (prop.PropertyDef == assocProp.PropertyDefInformation.PropertyDefID)
                    {
                        foundPreviously = true;
                    }
                }

                // skip associated properties that are already there
                if (!foundPreviously)
                {
                    // Required comes straight from the model; a property that is already
                    // associated keeps its existing Required setting because it is skipped.
                    AssociatedPropertyDef assocPropDef = new AssociatedPropertyDefClass()
                    {
                        Required = (assocProp.IsRequired)
                    };
                    if (assocProp.PropertyDefInformation.Alias != "")
                    {
                        assocPropDef.PropertyDef = Vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, assocProp.PropertyDefInformation.Alias, true);
                    } 
                    else {
                        // A property with neither an alias nor an ID other than -1 is skipped
                        // without an error.
                        if (assocProp.PropertyDefInformation.PropertyDefID == -1)
                        {
                            continue;
                        }
                        assocPropDef.PropertyDef = assocProp.PropertyDefInformation.PropertyDefID;
                    }
                    objClassAdmin.AssociatedPropertyDefs.Add(nextInt, assocPropDef);
                    nextInt++;
                }
            }

            // The returned admin is not saved here; UpdatePredefinedClass writes it to the vault.
            return objClassAdmin;
        }

        /// <summary>
        /// This helper method creates a new "IsEmpty" search condition for the property id targeted by the lookup prop def.
        /// </summary>
        public static SearchCondition GetEmptySearchCondition(Vault vault, int propDefID)
        {
            // The target property's data type is read so that the empty comparison value is typed
            // to match it.
            MFDataType propDataType = vault.PropertyDefOperations.GetPropertyDef(propDefID).DataType;

            var propertyTestCondition = new SearchCondition();
            var typedValueForComparison = new TypedValue();
            var propertyExpression = new Expression();
            propertyExpression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone);
            typedValueForComparison.SetValue(propDataType, string.Empty);
            // MFConditionTypeEqual against the empty value is the only step that differs from
            // GetNotEmptySearchCondition.
            propertyTestCondition.Set(propertyExpression, MFConditionType.MFConditionTypeEqual, typedValueForComparison);
            return propertyTestCondition;
        }

        /// <summary>
        /// This helper method creates a new "IsNotEmpty" search condition for the property id targeted by the lookup prop def.
        /// </summary>
        public static SearchCondition GetNotEmptySearchCondition(Vault vault, int propDefID)
        {
            MFDataType propDataType = vault.PropertyDefOperations.GetPropertyDef(propDefID).DataType;

            var propertyTestCondition = new SearchCondition();
            var typedValueForComparison = new TypedValue();
            var propertyExpression = new Expression();
            propertyExpression.SetPropertyValueExpression(propDefID, MFParentChildBehavior.MFParentChildBehaviorNone);
            typedValueForComparison.SetValue(propDataType, string.Empty);
            // Same expression and empty value as GetEmptySearchCondition; only
            // MFConditionTypeNotEqual differs.
            propertyTestCondition.Set(propertyExpression, MFConditionType.MFConditionTypeNotEqual, typedValueForComparison);

            return propertyTestCondition;
        }

        /// <summary>
        /// Assigned only in the constructor, since the setter is private.
        /// </summary>
        public Vault Vault { get; private set; }

        /// <summary>
        /// List of created object types
        /// </summary>
        private readonly List<ObjTypeAdmin> createdObjectTypes = new List<ObjTypeAdmin>();
        /// <summary>
        /// List of created value lists
        /// </summary>
        private readonly List<ObjTypeAdmin> createdValueLists = new List<ObjTypeAdmin>();
        /// <summary>
        /// List of created property definitions
        /// </summary>
        private readonly List<PropertyDefAdmin> createdPropertyDefs = new List<PropertyDefAdmin>();
        /// <summary>
        /// List of created lookup property definitions
        /// </summary>
        private readonly List<PropertyDefAdmin> createdLookupPropertyDefs = new List<PropertyDefAdmin>();


    }
}
