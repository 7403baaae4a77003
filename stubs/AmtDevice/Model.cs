// The stand-in device: a plain stand-in for the firmware so the library's code runs end to end.
// This file holds the model (the live CIM instances and the accepted accounts) and the loader of
// the XML data files (their format is described at the top of Data/core.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AmtDevice
{
    /// <summary>A reference to an instance: its class and selectors (a selector value is text or a reference).</summary>
    public class Ref
    {
        public string Class;
        public List<Property> Selectors = new List<Property>();

        public Ref(string cls)
        {
            Class = cls;
        }
    }

    /// <summary>
    /// One property value: text, a reference, or embedded elements (e.g. a cim:Datetime);
    /// all three null is a null value.
    /// </summary>
    public class Value
    {
        public string Text;
        public Ref Ref;
        public List<XElement> Embedded;

        public bool IsNull
        {
            get { return Text == null && Ref == null && Embedded == null; }
        }

        public static implicit operator Value(string text)
        {
            return new Value { Text = text };
        }

        public static implicit operator Value(Ref r)
        {
            return new Value { Ref = r };
        }
    }

    /// <summary>One property entry; an array is the same name repeated.</summary>
    public class Property
    {
        public string Name;
        public Value Value;

        public Property(string name, Value value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>A CIM instance: class, key property names and ordered property entries.</summary>
    public class Instance
    {
        public string Class;
        public List<string> Keys = new List<string>();
        public List<Property> Properties = new List<Property>();

        public Instance(string cls)
        {
            Class = cls;
        }

        /// <summary>The text of the first value of the property, or null; setting replaces it (null sets a null value).</summary>
        public string this[string name]
        {
            get { return Properties.FirstOrDefault(p => p.Name == name)?.Value.Text; }
            set { Set(name, new Value { Text = value }); }
        }

        /// <summary>Every value of the property (empty when it is absent).</summary>
        public List<Value> Values(string name)
        {
            return Properties.Where(p => p.Name == name).Select(p => p.Value).ToList();
        }

        /// <summary>The reference held by the property, or null.</summary>
        public Ref RefOf(string name)
        {
            return Properties.FirstOrDefault(p => p.Name == name)?.Value.Ref;
        }

        /// <summary>Replaces the property's values (in place of the first one); no values removes it.</summary>
        public void Set(string name, params Value[] values)
        {
            int at = Properties.FindIndex(p => p.Name == name);
            Remove(name);
            if (at < 0)
                at = Properties.Count;
            Properties.InsertRange(at, values.Select(v => new Property(name, v)));
        }

        /// <summary>Appends one value (an array element).</summary>
        public void Add(string name, Value value)
        {
            Properties.Add(new Property(name, value));
        }

        public void Remove(string name)
        {
            Properties.RemoveAll(p => p.Name == name);
        }

        /// <summary>A reference to this instance: its class and its key properties as selectors.</summary>
        public Ref ToRef()
        {
            Ref r = new Ref(Class);
            foreach (string key in Keys)
                r.Selectors.AddRange(Properties.Where(p => p.Name == key));
            return r;
        }
    }

    /// <summary>The device's live state: the CIM instances and the accepted accounts.</summary>
    public class Model
    {
        private static readonly XNamespace Cim = "http://schemas.dmtf.org/wbem/wscim/1/common";

        public List<Instance> Instances = new List<Instance>();

        /// <summary>The known classes and their key property names (a known class may have no instance).</summary>
        public Dictionary<string, List<string>> Classes = new Dictionary<string, List<string>>();

        /// <summary>
        /// The accounts the Digest check accepts: user name to password, or to HA1Prefix + the
        /// lowercase hex HA1 (MD5 of user:realm:password) for an account set from a digest.
        /// </summary>
        public Dictionary<string, string> Users = new Dictionary<string, string>();

        /// <summary>Marks a Users value that is a hex HA1 rather than a password.</summary>
        public const string HA1Prefix = "HA1:";

        /// <summary>The Digest realm: DigestRealm of the AMT_GeneralSettings instance.</summary>
        public string Realm
        {
            get { return Find("AMT_GeneralSettings", null)?["DigestRealm"] ?? ""; }
        }

        public IEnumerable<Instance> OfClass(string cls)
        {
            return Instances.Where(i => i.Class == cls);
        }

        /// <summary>The first instance of the class that matches every selector (no selectors: the first one), or null.</summary>
        public Instance Find(string cls, List<Property> selectors)
        {
            return OfClass(cls).FirstOrDefault(i => Matches(i, selectors));
        }

        public Instance Find(Ref r)
        {
            return Find(r.Class, r.Selectors);
        }

        /// <summary>True when, for every selector, some value of the property of that name equals it.</summary>
        public bool Matches(Instance instance, List<Property> selectors)
        {
            if (selectors == null)
                return true;
            return selectors.All(s => instance.Values(s.Name).Any(v => Equal(v, s.Value)));
        }

        private bool Equal(Value have, Value want)
        {
            if (want.Ref == null)
                return have.Ref == null && have.Text == want.Text;
            return have.Ref != null && RefMatches(have.Ref, want.Ref);
        }

        /// <summary>
        /// A stored reference matches a wanted one when the class is the same and every selector
        /// of the wanted one equals the stored selector or the referenced instance's property.
        /// </summary>
        public bool RefMatches(Ref stored, Ref wanted)
        {
            if (stored.Class != wanted.Class)
                return false;
            Instance target = Find(stored);
            return wanted.Selectors.All(s =>
                stored.Selectors.Any(h => h.Name == s.Name && Equal(h.Value, s.Value))
                || (target != null && target.Values(s.Name).Any(v => Equal(v, s.Value))));
        }

        /// <summary>Key names of a known class (empty when unknown).</summary>
        public List<string> KeysOf(string cls)
        {
            List<string> keys;
            return Classes.TryGetValue(cls, out keys) ? keys : new List<string>();
        }

        public void Add(Instance instance)
        {
            if (!Classes.ContainsKey(instance.Class))
                Classes[instance.Class] = instance.Keys;
            Instances.Add(instance);
        }

        public void Remove(Instance instance)
        {
            Instances.Remove(instance);
        }

        /// <summary>Loads a data file, or every *.xml file of a folder (in name order).</summary>
        public void Load(string path)
        {
            IEnumerable<string> files = Directory.Exists(path)
                ? Directory.GetFiles(path, "*.xml").OrderBy(f => f, StringComparer.Ordinal)
                : new[] { path };
            foreach (string file in files)
                LoadFile(file);
        }

        private void LoadFile(string file)
        {
            foreach (XElement e in XDocument.Load(file).Root.Elements())
            {
                string cls = (string)e.Attribute("Name") ?? (string)e.Attribute("Class");
                string keysText = (string)e.Attribute("Keys");
                List<string> keys = keysText != null
                    ? keysText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                    : KeysOf(cls);
                if (!Classes.ContainsKey(cls))
                    Classes[cls] = keys;
                if (e.Name.LocalName == "Class")
                    continue;
                Instance instance = new Instance(cls) { Keys = keys };
                foreach (XElement p in e.Elements())
                    instance.Add(p.Name.LocalName, ReadValue(p));
                Add(instance);
            }
        }

        /// <summary>A data-file value: Nil="true", Ref="CLASS" with selector children, child elements (embedded), or text.</summary>
        private Value ReadValue(XElement p)
        {
            if ((string)p.Attribute("Nil") == "true")
                return new Value();
            string refClass = (string)p.Attribute("Ref");
            if (refClass != null)
            {
                Ref r = new Ref(refClass);
                foreach (XElement s in p.Elements())
                    r.Selectors.Add(new Property(s.Name.LocalName, ReadValue(s)));
                return r;
            }
            if (p.HasElements)
            {
                List<XElement> embedded = p.Elements().Select(c => new XElement(c)).ToList();
                foreach (XElement c in embedded.SelectMany(c => c.DescendantsAndSelf()).Where(c => c.Name.Namespace == XNamespace.None))
                    c.Name = Cim + c.Name.LocalName;
                return new Value { Embedded = embedded };
            }
            return p.Value;
        }
    }
}
