// Stand-in for the application core's project file format: writes layers (and other values of a project) with all
// they hold as plain XML and reads them back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Rendario.Applications.Perseus.HolderManager;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// An object is an element with one child per field (down its class tree): text for simple values, an Item per
    /// entry for arrays, lists and dictionaries, the fields again for other objects. An object met again is written as
    /// a reference to its first element. Events, [NonSerialized] fields and framework objects that are neither values
    /// nor collections (images, locks) are left out; a holder definition is kept as its GUID and looked up on reading;
    /// paths inside the project folder are kept relative to it. On reading, an object is made with the constructor
    /// whose parameters its fields can all fill, if any; collections and observable objects that the constructor made
    /// are filled in place, so what the constructor subscribed to stays subscribed.
    /// </summary>
    internal class ProjectFileSerializer
    {
        private const BindingFlags DeclaredFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private readonly ObjectIDGenerator written = new ObjectIDGenerator();
        private readonly Dictionary<string, object> read = new Dictionary<string, object>();
        private readonly Dictionary<Guid, HolderDefinition> holders = new Dictionary<Guid, HolderDefinition>();
        private readonly string projectFolder;
        private readonly Func<Guid, HolderDefinition> findHolder;

        /// <param name="projectFolder">The folder that paths are kept relative to (null for none).</param>
        /// <param name="findHolder">Looks up the holder definitions on reading.</param>
        public ProjectFileSerializer(string projectFolder, Func<Guid, HolderDefinition> findHolder)
        {
            this.projectFolder = projectFolder?.TrimEnd('\\', '/');
            this.findHolder = findHolder;
        }

        public XElement Write(string name, object value, Type declaredType)
        {
            var element = new XElement(name);
            if (value == null || IsSkipped(value.GetType()))
            {
                element.Add(new XAttribute("Null", true));
                return element;
            }
            Type type = value.GetType();
            if (type != (Nullable.GetUnderlyingType(declaredType) ?? declaredType))
            {
                element.Add(new XAttribute("Type", type.FullName + ", " + type.Assembly.GetName().Name));
            }
            if (value is HolderDefinition holder)
            {
                holders[holder.Guid] = holder;
                element.Value = holder.Guid.ToString();
            }
            else if (IsText(type))
            {
                WriteText(element, value);
            }
            else if (!type.IsValueType && written.HasId(value, out bool _) != 0)
            {
                element.Add(new XAttribute("Ref", written.HasId(value, out bool _)));
            }
            else
            {
                if (!type.IsValueType)
                {
                    element.Add(new XAttribute("Id", written.GetId(value, out bool _)));
                }
                Type[] itemTypes = ItemTypes(type);
                if (value is Array array)
                {
                    element.Add(new XAttribute("Lengths", string.Join(",", Enumerable.Range(0, array.Rank).Select(array.GetLength))));
                    element.Add(array.Cast<object>().Select(item => Write("Item", item, itemTypes[0])).ToList());
                }
                else if (value is IDictionary dictionary)
                {
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        element.Add(new XElement("Item", Write("Key", entry.Key, itemTypes[0]), Write("Value", entry.Value, itemTypes[1])));
                    }
                }
                else if (value is IList list)
                {
                    element.Add(list.Cast<object>().Select(item => Write("Item", item, itemTypes[0])).ToList());
                }
                else
                {
                    // A field left out keeps on reading what the constructor gave it.
                    foreach (FieldInfo field in Fields(type).Where(field => field.GetValue(value) == null || !IsSkipped(field.GetValue(value).GetType())))
                    {
                        element.Add(Write(FieldName(field), field.GetValue(value), field.FieldType));
                    }
                }
            }
            return element;
        }

        /// <param name="existing">The value the field holds now (made by its owner's constructor), filled in place where it can be.</param>
        public object Read(XElement element, Type declaredType, object existing)
        {
            if ((bool?)element.Attribute("Null") == true)
            {
                return null;
            }
            if (element.Attribute("Ref") != null)
            {
                return read[(string)element.Attribute("Ref")];
            }
            Type type = element.Attribute("Type") != null ? Type.GetType((string)element.Attribute("Type"), true) : Nullable.GetUnderlyingType(declaredType) ?? declaredType;
            if (type == typeof(HolderDefinition))
            {
                return findHolder?.Invoke(Guid.Parse(element.Value));
            }
            if (IsText(type))
            {
                return ReadText(element, type);
            }
            Type[] itemTypes = ItemTypes(type);
            var items = element.Elements().ToList();
            if (type.IsArray)
            {
                int[] lengths = ((string)element.Attribute("Lengths")).Split(',').Select(int.Parse).ToArray();
                var array = existing as Array;
                if (array == null || array.GetType() != type || Enumerable.Range(0, array.Rank).Any(d => array.GetLength(d) != lengths[d]))
                {
                    array = Array.CreateInstance(type.GetElementType(), lengths);
                }
                Register(element, array);
                for (int i = 0; i < items.Count; i++)
                {
                    var indices = new int[lengths.Length];
                    for (int d = lengths.Length - 1, rest = i; d >= 0; rest /= lengths[d], d--)
                    {
                        indices[d] = rest % lengths[d];
                    }
                    array.SetValue(Read(items[i], itemTypes[0], array.GetValue(indices)), indices);
                }
                return array;
            }
            if (typeof(IDictionary).IsAssignableFrom(type) || typeof(IList).IsAssignableFrom(type))
            {
                object collection = existing != null && existing.GetType() == type ? existing : Activator.CreateInstance(type, true);
                Register(element, collection);
                if (collection is IDictionary dictionary)
                {
                    dictionary.Clear();
                    foreach (XElement item in items)
                    {
                        dictionary.Add(Read(item.Element("Key"), itemTypes[0], null), Read(item.Element("Value"), itemTypes[1], null));
                    }
                }
                else
                {
                    var list = (IList)collection;
                    list.Clear();
                    foreach (XElement item in items)
                    {
                        list.Add(Read(item, itemTypes[0], null));
                    }
                }
                return collection;
            }

            var fields = Fields(type).Select(field => new KeyValuePair<FieldInfo, XElement>(field, items.FirstOrDefault(item => item.Name.LocalName == FieldName(field)))).ToList();
            foreach (var pair in fields.Where(pair => pair.Value != null))
            {
                items.Remove(pair.Value);
            }
            var values = new Dictionary<XElement, object>();
            object value = existing != null && existing.GetType() == type && existing is INotifyPropertyChanged ? existing : Create(type, fields, values);
            if (!type.IsValueType)
            {
                Register(element, value);
            }
            foreach (var pair in fields.Where(pair => pair.Value != null))
            {
                pair.Key.SetValue(value, values.TryGetValue(pair.Value, out object known) ? known : Read(pair.Value, pair.Key.FieldType, pair.Key.GetValue(value)));
            }
            return value;
        }

        /// <summary>A holder definition that this serializer wrote, null for others.</summary>
        public HolderDefinition FindWrittenHolder(Guid guid)
        {
            return holders.TryGetValue(guid, out HolderDefinition holder) ? holder : null;
        }

        /// <summary>Made with the constructor with most parameters that the saved fields all fill (by name and type), else without one.</summary>
        private object Create(Type type, List<KeyValuePair<FieldInfo, XElement>> fields, Dictionary<XElement, object> values)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            foreach (ConstructorInfo constructor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderByDescending(c => c.GetParameters().Length))
            {
                var arguments = constructor.GetParameters().Select(parameter => fields.FirstOrDefault(pair => pair.Value != null
                    && string.Equals(FieldName(pair.Key), parameter.Name, StringComparison.OrdinalIgnoreCase)
                    && parameter.ParameterType.IsAssignableFrom(pair.Key.FieldType))).ToList();
                if (arguments.All(pair => pair.Key != null))
                {
                    foreach (var pair in arguments)
                    {
                        values[pair.Value] = Read(pair.Value, pair.Key.FieldType, null);
                    }
                    return constructor.Invoke(arguments.Select(pair => values[pair.Value]).ToArray());
                }
            }
            return FormatterServices.GetUninitializedObject(type);
        }

        private void Register(XElement element, object value)
        {
            if (element.Attribute("Id") != null)
            {
                read[(string)element.Attribute("Id")] = value;
            }
        }

        private void WriteText(XElement element, object value)
        {
            string text = value as string;
            if (text != null && !string.IsNullOrEmpty(projectFolder) && text.StartsWith(projectFolder, StringComparison.OrdinalIgnoreCase)
                && (text.Length == projectFolder.Length || text[projectFolder.Length] == '\\' || text[projectFolder.Length] == '/'))
            {
                element.Add(new XAttribute("InProject", true));
                text = text.Substring(projectFolder.Length).TrimStart('\\', '/');
            }
            element.Value = text ?? (value is double || value is float ? ((IFormattable)value).ToString("R", CultureInfo.InvariantCulture)
                : value is DateTime time ? time.ToString("o", CultureInfo.InvariantCulture)
                : value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString());
        }

        private object ReadText(XElement element, Type type)
        {
            string text = element.Value;
            if ((bool?)element.Attribute("InProject") == true)
            {
                return Path.Combine(projectFolder ?? string.Empty, text);
            }
            return type == typeof(string) ? text
                : type.IsEnum ? Enum.Parse(type, text)
                : type == typeof(Guid) ? Guid.Parse(text)
                : type == typeof(Version) ? Version.Parse(text)
                : type == typeof(TimeSpan) ? TimeSpan.Parse(text, CultureInfo.InvariantCulture)
                : type == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            var own = type.GetFields(DeclaredFields).Where(field => !field.IsNotSerialized && !field.FieldType.IsPointer && !typeof(Delegate).IsAssignableFrom(field.FieldType));
            return type.BaseType == null ? own : Fields(type.BaseType).Concat(own);
        }

        /// <summary>The field's name, or the name of the property an automatic property's field is for.</summary>
        private static string FieldName(FieldInfo field)
        {
            return field.Name.StartsWith("<", StringComparison.Ordinal) ? field.Name.Substring(1, field.Name.IndexOf('>') - 1) : field.Name;
        }

        /// <summary>The declared types of a collection's items: the element type, or a dictionary's key and value types.</summary>
        private static Type[] ItemTypes(Type type)
        {
            if (type.IsArray)
            {
                return new[] { type.GetElementType() };
            }
            var generic = type.GetInterfaces().Concat(new[] { type }).Where(i => i.IsGenericType).ToList();
            return (generic.FirstOrDefault(i => i.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                ?? generic.FirstOrDefault(i => i.GetGenericTypeDefinition() == typeof(IList<>)))?.GetGenericArguments() ?? new[] { typeof(object), typeof(object) };
        }

        private static bool IsText(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid)
                || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Version);
        }

        /// <summary>Delegates, pointers and framework objects that are neither simple values, structures nor collections.</summary>
        private static bool IsSkipped(Type type)
        {
            bool framework = type.Namespace != null && type.Namespace.StartsWith("System", StringComparison.Ordinal);
            return typeof(Delegate).IsAssignableFrom(type) || type == typeof(IntPtr) || type == typeof(UIntPtr)
                || (framework && !type.IsValueType && !IsText(type) && !typeof(IList).IsAssignableFrom(type) && !typeof(IDictionary).IsAssignableFrom(type));
        }
    }
}
