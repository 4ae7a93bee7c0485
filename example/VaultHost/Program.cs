// The start: does the M-Files server's part. It loads the real VaultApplication into a stand-in vault and lets a person
// act as vault user and administrator by typed commands, one a line. All decisions stay in the application's code.
using MFiles.VAF.Common;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalnomex.VAF;

namespace Zalnomex.VaultHost
{
    /// <summary>
    /// Holds the session in three static fields. Main runs a read loop until input ends, Split
    /// turns each line into words, and Run dispatches on the first word. The helpers turn typed
    /// ids, aliases, names and values into API objects, and Show prints what comes back.
    /// </summary>
    public static class Program
    {
        private static Vault vault;
        private static VaultApplication application;
        /// <summary>
        /// The UserID passed as the acting user by create, set, attach and delete. It starts as the
        /// admin account and is replaced by each login command.
        /// </summary>
        private static int user;

        public static int Main(string[] args)
        {
            vault = new Vault();
            // The account list is empty at this point, so AddLoginAccount gives admin UserID 1,
            // which is Accounts.Count + 1.
            user = vault.AddLoginAccount("admin", "Administrator").UserID;
            application = new VaultApplication();
            // The application must be installed into the vault before the loop starts, because
            // every command in Run calls into it.
            application.Install(vault);
            Console.WriteLine("Vault application started. Commands: configure FILE.json | login EMAIL [NAME] | create TYPE PROP=VALUE... | set OBJ PROP=VALUE... | delete OBJ | attach OBJ FILE | command ID | tasks | schedule TASKTYPE | show OBJ");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines and lines whose first non-space character is # are skipped without
                // being echoed, so input files can carry comments.
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try
                {
                    // Any exception from splitting or running a command is printed as a refusal,
                    // and the loop goes on to the next line. This includes a missing argument,
                    // where words[1] is out of range.
                    Run(Split(line));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("refused: " + ex.Message);
                }
            }
            return 0;
        }

        /// <summary>Splits on spaces, keeping "quoted text" and PROP="quoted text" together.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (var c in line.Trim())
            {
                // Quote marks toggle the quoted state and are dropped. For example, set Document-1
                // Name="Q3 plan" gives set, Document-1 and Name=Q3 plan. An unclosed quote keeps
                // the rest of the line as one word.
                if (c == '"') quoted = !quoted;
                else if (c == ' ' && !quoted) { if (current.Length > 0) words.Add(current.ToString()); current.Clear(); }
                else current.Append(c);
            }
            // Flushes the last word, since no trailing space ends it. Runs of spaces never give
            // empty words, because of the length check.
            if (current.Length > 0) words.Add(current.ToString());
            return words;
        }

        private static void Run(List<string> words)
        {
            // A line that holds only "" splits into no words, so words[0] throws and the line is
            // refused.
            switch (words[0])
            {
                case "configure":
                    // Prints the application's ConfigurationJson after the save, so the operator
                    // sees what the application holds.
                    application.SaveConfiguration(File.ReadAllText(words[1]));
                    Console.WriteLine(application.ConfigurationJson);
                    break;
                case "login":
                    // An account name already known (ignoring case) returns that account, so
                    // logging in again switches back to it. Words after the email are joined back
                    // into the full name. Without a name, the stub uses the account name.
                    var account = vault.AddLoginAccount(words[1], words.Count > 2 ? string.Join(" ", words.Skip(2)) : null);
                    user = account.UserID;
                    Console.WriteLine($"user {account.UserID}: {account.FullName} <{account.EmailAddress}>");
                    break;
                case "create":
                    int type = Id(MFMetadataStructureItem.MFMetadataStructureItemObjectType, words[1]);
                    var properties = new PropertyValues();
                    // A class=X word picks the class by id, alias or name. Otherwise the type's
                    // first class is taken in the vault's dictionary order, and First throws if
                    // the type has no class.
                    var cls = words.Skip(2).FirstOrDefault(w => w.StartsWith("class="));
                    int classId = cls != null ? Id(MFMetadataStructureItem.MFMetadataStructureItemClass, cls.Substring(6))
                        : vault.ClassOperations.GetObjectClassesAdmin(type).First().ID;
                    // The class id goes through Value like typed input. The Class property is a
                    // lookup, so "1001" becomes lookup id 1001.
                    properties.SetProperty(Value((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, classId.ToString()));
                    // class= words are left out here, so they are not looked up as a property
                    // named "class".
                    foreach (var assignment in words.Skip(2).Where(w => !w.StartsWith("class=")))
                        properties.SetProperty(Assignment(assignment));
                    Show(application.CreateObject(user, type, properties));
                    break;
                case "set":
                    Show(application.CheckInChanges(user, Obj(words[1]), o =>
                    {
                        foreach (var assignment in words.Skip(2))
                            o.SetProperty(Assignment(assignment));
                    }));
                    break;
                case "attach":
                    var path = words[2];
                    // The empty callback changes no property; the version only adds the file. For
                    // docs/report.pdf, the file is titled "report" with extension "pdf".
                    Show(application.CheckInChanges(user, Obj(words[1]), o => { },
                        new[] { (Path.GetFileNameWithoutExtension(path), Path.GetExtension(path).TrimStart('.'), File.ReadAllBytes(path)) }));
                    break;
                case "delete":
                    application.DeleteObject(user, Obj(words[1]));
                    Console.WriteLine($"deleted {words[1]}");
                    break;
                case "command":
                    // Matches the command ID exactly and case-sensitively, among the commands
                    // GetCommands returns for a null argument.
                    var command = application.GetCommands(null).FirstOrDefault(c => c.ID == words[1]) ?? throw new Exception($"No command {words[1]}.");
                    command.Execute(vault);
                    Console.WriteLine($"ran {command.DisplayName}");
                    break;
                case "tasks":
                    foreach (var result in application.RunPendingTasks())
                        Console.WriteLine(result);
                    break;
                case "schedule":
                    application.RunSchedule(words[1]);
                    Console.WriteLine($"queued {words[1]}");
                    break;
                case "show":
                    // Obj is parsed twice, and the ObjVer's Version is left at 0.
                    Show(new ObjVerEx(vault, new ObjVer { Type = Obj(words[1]).Type, ID = Obj(words[1]).ID }));
                    break;
                default:
                    throw new Exception($"Unknown command {words[0]}.");
            }
        }

        /// <summary>
        /// GetStructureItemID returns numeric text unchanged, even when no such item exists. A
        /// wrong number therefore fails later, in the call that uses it. Only an unmatched alias or
        /// name gives -1 here.
        /// </summary>
        private static int Id(MFMetadataStructureItem kind, string text)
        {
            var id = vault.GetStructureItemID(kind, text);
            return id != -1 ? id : throw new Exception($"Not found: {text}.");
        }

        /// <summary>An object as TYPE-ID, the type by id, alias or name.</summary>
        private static ObjID Obj(string text)
        {
            // The last dash is used, so a type name containing dashes still works. For example,
            // My-Type-12 gives type My-Type and ID 12. With no dash, Substring(0, -1) throws.
            var dash = text.LastIndexOf('-');
            var id = new ObjID();
            id.SetIDs(Id(MFMetadataStructureItem.MFMetadataStructureItemObjectType, text.Substring(0, dash)), int.Parse(text.Substring(dash + 1)));
            return id;
        }

        private static PropertyValue Assignment(string assignment)
        {
            // Splits at the first '=', so the value may contain '='. For example, Note=a=b sets
            // Note to "a=b". Text without '=' makes Substring throw.
            var split = assignment.IndexOf('=');
            return Value(Id(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, assignment.Substring(0, split)), assignment.Substring(split + 1));
        }

        /// <summary>A value as its property's data type wants it; lookups are ids separated by commas.</summary>
        private static PropertyValue Value(int propertyDef, string text)
        {
            var definition = vault.PropertyDefOperations.GetPropertyDef(propertyDef);
            var value = new PropertyValue { PropertyDef = propertyDef };
            // Empty entries are dropped, so "" gives an empty list and "3,,5" gives 3 and 5. Any
            // non-number throws FormatException.
            List<int> ids() => text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            switch (definition.DataType)
            {
                // A single lookup takes only the first id, so "3,5" stores 3. Empty text stores
                // null.
                case MFDataType.MFDatatypeLookup: value.TypedValue.SetValue(definition.DataType, ids().Count > 0 ? (object)ids()[0] : null); break;
                case MFDataType.MFDatatypeMultiSelectLookup: value.TypedValue.SetValue(definition.DataType, ids()); break;
                // Empty text clears the value. bool.Parse accepts true or false in any letter case
                // and throws on anything else.
                case MFDataType.MFDatatypeBoolean: value.TypedValue.SetValue(definition.DataType, text.Length == 0 ? null : (object)bool.Parse(text)); break;
                default: value.TypedValue.SetValue(definition.DataType, text); break;
            }
            return value;
        }

        private static void Show(ObjVerEx obj)
        {
            var type = vault.ObjectTypeOperations.GetObjectType(obj.Type);
            Console.WriteLine($"{type.NameSingular} {obj.Type}-{obj.ID} version {obj.Version}: {obj.Title}");
            foreach (PropertyValue property in obj.Properties)
            {
                var definition = vault.PropertyDefOperations.GetPropertyDef(property.PropertyDef);
                // Single and multi-select lookups both go through GetValueAsLookups, so each item
                // is resolved by LookupText against the property's value list.
                var text = property.TypedValue.Value is Lookup || property.TypedValue.Value is Lookups
                    ? string.Join(", ", property.TypedValue.GetValueAsLookups().Cast<Lookup>().Select(l => LookupText(definition.ValueList, l.Item)))
                    : property.GetValueAsLocalizedText();
                Console.WriteLine($"  {definition.Name}: {text}");
            }
            foreach (var file in obj.VersionData.Files)
                Console.WriteLine($"  file: {file.Title}.{file.Extension} ({file.LogicalSize} bytes)");
        }

        /// <summary>
        /// For a real object type, returns the item id and the object's title. For a value list,
        /// returns the id and the item's name. Any failure falls back to the bare id, for example a
        /// list or item the stub vault lacks.
        /// </summary>
        private static string LookupText(int valueList, int item)
        {
            try
            {
                var listType = vault.ObjectTypeOperations.GetObjectType(valueList);
                return listType.RealObjectType ? $"{item} {new ObjVerEx(vault, new ObjVer { Type = valueList, ID = item }).Title}"
                    : $"{item} {vault.ValueListItemOperations.GetValueListItemByID(valueList, item).Name}";
            }
            catch
            {
                return item.ToString();
            }
        }
    }
}
