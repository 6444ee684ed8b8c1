/*
 * Models a fixed-layout record as a tree of named hex fields. Leaves hold a Hexstring whose length
 * must be one of their allowed sizes, while inner nodes take their length, allowed sizes and
 * content from their children in order. Populate fits one hex string to the tree and hands it out
 * depth-first to the leaves, and ToHexstring joins the leaves back together. Each node caches the
 * offsets of its direct children relative to itself, and an address is its address base's stored
 * address plus that offset. XML serialization carries only the joined hex text, and the static bit
 * helpers read or write a masked range of the whole value as a long.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Schema;
using System.ComponentModel;
using System.Reflection;
using System.Xml.Linq;

namespace Hexstrings
{
    public class HexParameter : IEnumerable, IXmlSerializable
    {
        /// <summary>
        /// Only read while this node is a leaf; an inner node builds its value from its children.
        /// </summary>
        private Hexstring hex;
        /// <summary>
        /// Holds the allowed lengths set on a leaf; on an inner node every ValidSizes read
        /// overwrites it with freshly combined sizes.
        /// </summary>
        private List<int> validSizes;
        /// <summary>
        /// Rebuilt from scratch on each FlattenTree call.
        /// </summary>
        private List<HexParameter> serializedTree;
        /// <summary>
        /// Maps a direct child's name to that child's offset from the start of this node, filled as
        /// CalcOffset walks the children.
        /// </summary>
        protected Dictionary<string, int> offsetCache;
        private List<HexParameter> children;
        /// <summary>
        /// Consulted, together with address, only where IsAddressBase is true.
        /// </summary>
        private bool isAddressBase;
        private int address;
        /// <summary>
        /// Set by the constructors, Add, Insert and the indexer setter; null marks the root.
        /// </summary>
        public HexParameter Parent;

        public HexParameter()
            : this(0, "", "")
        {
        }
        /// <summary>
        /// The given list itself becomes Children, so it is not copied, and no sizes are stored
        /// because an inner node derives them from its children.
        /// </summary>
        public HexParameter(string name, List<HexParameter> childHexParameters)
        {
            offsetCache = new Dictionary<string, int>();

            Children = childHexParameters;
            Name = name;
            foreach (HexParameter HP in childHexParameters) {
                HP.Parent = this;
            }
        }
        public HexParameter(string name, string description, List<HexParameter> childHexParameters)
            : this(name, childHexParameters)
        {
            Description = description;
        }
        /// <summary>
        /// The single text serves as both the name and the description.
        /// </summary>
        public HexParameter(int paramSize, string nameAndDescr)
            : this(new List<int>() { paramSize }, nameAndDescr, nameAndDescr, new Hexstring("00", paramSize))
        {
        }
        public HexParameter(int paramSize, string name, string description)
            : this(new List<int>() { paramSize }, name, description, new Hexstring("00", paramSize))
        {
        }
        /// <summary>
        /// The starting value uses the smallest allowed size.
        /// </summary>
        public HexParameter(List<int> validSizes, string name, string description)
            : this(validSizes, name, description, new Hexstring("00", validSizes.Min()))
        {
        }
        public HexParameter(int paramSize, string name, string description, Hexstring initHex)
            : this(new List<int>() { paramSize }, name, description, initHex)
        {
        }
        /// <summary>
        /// The ValidSizes setter stores only while the node has no children, which holds here. A
        /// starting length outside the list throws, instead of being silently dropped by the Hex
        /// setter.
        /// </summary>
        public HexParameter(List<int> validSizes, string name, string description, Hexstring initHex)
        {
            offsetCache = new Dictionary<string, int>();
            ValidSizes = validSizes;
            Description = description;
            Name = name;

            Hexstring hex = new Hexstring(initHex);
            if (ValidSizes.Contains(hex.Length)) {
                Hex = hex;
            } else {
                throw new IndexOutOfRangeException("The init string doesn't match the acceptable value lengths provided");
            }
        }
        /// <summary>
        /// Scalar members are copied before any child is added, so the ValidSizes setter, which
        /// only stores on a leaf, still takes effect. Each child is rebuilt through its runtime
        /// type's public copy constructor, else its public parameterless one, else this class's
        /// copy constructor.
        /// </summary>
        public HexParameter(HexParameter hp)
        {
            offsetCache = new Dictionary<string, int>();
            if (hp == null)
                return;
            Name = hp.Name;
            Description = hp.Description;
            // These getters return computed values: a non-base hp yields its absolute address, and
            // a parentless hp reads as a base, so the copy stores both explicitly.
            Address = hp.Address;
            IsAddressBase = hp.IsAddressBase;
            IsDirectAccessLocked = hp.IsDirectAccessLocked;
            ValidSizes = hp.ValidSizes;
            foreach (HexParameter child in hp.Children) {
                Type type = child.GetType();
                ConstructorInfo constructor = type.GetConstructor(new Type[] { type });
                HexParameter newHex = null;
                if (constructor != null) {
                    try {
                        newHex = constructor.Invoke(new object[] { child }) as HexParameter;
                    } catch (Exception e) {
                        throw new Exception(string.Format("Copy Constructor for {0} threw exception: {1}", type.Name, e.ToString()));
                    }
                } else {
                    ConstructorInfo emptyConstructor = type.GetConstructor(new Type[] { });
                    if (emptyConstructor != null) {
                        newHex = emptyConstructor.Invoke(new object[] { }) as HexParameter;
                    }
                }
                if (newHex == null) {
                    newHex = new HexParameter(child);
                }
                Children.Add(newHex);
                newHex.Parent = this;
            }
            // Only a leaf copies its value here; an inner node's content comes from its rebuilt
            // children.
            if (IsNode) {
                this.Populate(hp.ToHexstring());
            }
        }



        /// <summary>
        /// For example, children of lengths 2 and 3 give 5, and a grandchild's length counts
        /// through its parent.
        /// </summary>
        public int Length {
            get {
                if (!IsNode) {
                    int answer = 0;
                    foreach (HexParameter HP in Children) {
                        answer += HP.Length;
                    }
                    return answer;
                } else {
                    return Hex.Length;
                }
            }
        }
        public HexParameter Root {
            get {
                HexParameter root = this;
                while (root.Parent != null) {
                    root = root.Parent;
                }
                return root;
            }
        }
        public Boolean IsNode {
            get {
                return Children.Count == 0;
            }
        }

        /// <summary>
        /// The setter quietly keeps the old value when the new length is not an allowed size.
        /// </summary>
        private Hexstring Hex {
            get {
                return hex;
            }
            set {
                if (ValidSizes.Contains(value.Length)) {
                    hex = value;
                }
            }
        }
        /// <summary>
        /// Children are pushed in order, so Permutations pairs the last child first. For children
        /// allowing {1,2} and {4}, the result is {5,6}.
        /// </summary>
        public List<int> ValidSizes {
            get {
                if (!IsNode) {
                    validSizes = new List<int>();
                    Stack<List<int>> nums = new Stack<List<int>>();
                    foreach (HexParameter HP in Children) {
                        nums.Push(HP.ValidSizes);
                    }
                    this.validSizes = Permutations(nums);
                    return validSizes;
                } else {
                    return validSizes;
                }
            }
            // On an inner node the value is ignored, since sizes come from the children.
            protected set {
                if (IsNode) {
                    validSizes = value;
                }
            }
        }
        /// <summary>
        /// A leaf with an empty size list gives 0, while the inner-node branch relies on Max over
        /// the combined sizes.
        /// </summary>
        public int MaxValidSize {
            get {
                if (IsNode) {
                    int answer = 0;
                    foreach (int i in ValidSizes) {
                        answer = Math.Max(i, answer);
                    }
                    return answer;
                } else {
                    return ValidSizes.Max();
                }
            }
        }
        public string Description { get; set; }
        public string Name { get; set; }
        public static HexParameter Empty { get { return new HexParameter(); } }
        /// <summary>
        /// Created on first use, so a node built without children reads as a leaf.
        /// </summary>
        public List<HexParameter> Children {
            get {
                if (children == null) {
                    children = new List<HexParameter>();
                }
                return children;
            }
            private set {
                children = value;
            }
        }
        /// <summary>
        /// For example, if the address base stores 256 and this node's offset under it is 3, the
        /// result is 259.
        /// </summary>
        public int Address {
            get {
                if (IsAddressBase) {
                    return address;
                } else {
                    return AddressRoot.Address + Offset;
                }
            }
            set { address = value; }
        }
        /// <summary>
        /// A node without a parent is always a base, whatever was stored.
        /// </summary>
        public Boolean IsAddressBase {
            get {
                return Parent == null || isAddressBase;
            }
            set { isAddressBase = value; }
        }
        public virtual Boolean IsDirectAccessLocked { get; set; }
        /// <summary>
        /// The offset is found by name within the address root, so the first match in depth-first
        /// order wins. If no match is found, the result is -1.
        /// </summary>
        public int Offset {
            get {
                if (AddressRoot == null) {
                    return 0;
                }
                return AddressRoot.CalcOffset(Name);
            }
        }
        /// <summary>
        /// returns the tree node that serves as this collection's address base.
        /// </summary>
        public HexParameter AddressRoot {
            get {
                if (IsAddressBase) {
                    return this;
                } else {
                    HexParameter parent = Parent;
                    if (parent == null) {
                        //this hex parameter shouldn't be initialized if its not meant to be stand alone
                        return this;
                    } else {
                        HexParameter answer = parent.AddressRoot;
                        return answer != null ? answer : this;
                    }
                }
            }
        }
        /// <summary>
        /// Returns -1 when no descendant has this name. Cached results stay valid only until the
        /// children or their sizes change, which is why Add, Insert, the indexer and Populate clear
        /// the caches of the whole tree.
        /// </summary>
        public int CalcOffset(string childName)
        {
            // Cache hits here only cover names of direct children, since deeper names are cached
            // in their own subtrees.
            if (offsetCache.ContainsKey(childName)) {
                return offsetCache[childName];
            }
            int answer = 0;
            Boolean childReached = false;
            answer = CalcOffset(0, childName, ref childReached);
            if (childReached) {
                return answer;
            } else {
                return -1;
            }
        }
        /// <summary>
        /// For a leaf this returns the stored Hexstring object itself, not a new one.
        /// </summary>
        public Hexstring ToHexstring()
        {
            Hexstring output = new Hexstring();
            if (IsNode) {
                return Hex;
            }
            foreach (HexParameter HP in Children) {
                output += HP.ToHexstring();
            }
            return output;
        }
        public override string ToString()
        {
            return ToHexstring().Data;
        }

        /// <summary>
        /// Walks the children in order, adding the full length of each child that does not contain
        /// the name. For children A of length 2, B of length 3 and C of length 1, looking up C
        /// caches A→0, B→2 and C→5, and returns 5.
        /// </summary>
        private int CalcOffset(int offset, string childName, ref Boolean childReached)
        {
            if (IsNode) {
                if (Name == childName) {
                    childReached = true;
                }
                if (childReached) {
                    return 0;
                } else {
                    return Length;
                }
            }
            if (Name == childName) {
                childReached = true;
                return 0;
            }
            int answer = 0;
            foreach (HexParameter HP in Children) {
                if (offsetCache.ContainsKey(childName)) {
                    childReached = true;
                    answer = offsetCache[childName];
                    break;
                } else {
                    // The old entry is removed first because Dictionary.Add throws on an existing
                    // key; among siblings with the same name, the later one's offset is the one
                    // left.
                    offsetCache.Remove(HP.Name);
                    offsetCache.Add(HP.Name, answer);
                    answer += HP.CalcOffset(offset, childName, ref childReached);
                }
                if (childReached) {
                    break;
                }
            }
            return answer;

        }

        /// <summary>
        /// Folds the stack pairwise into every sum of one choice from each list, keeping
        /// duplicates: {1,2} with {1,2} gives {2,3,3,4}. With only one list, that list object
        /// itself is returned.
        /// </summary>
        private List<int> Permutations(Stack<List<int>> master)
        {
            List<int> retval = new List<int>();
            if (master.Count == 1) {
                return master.Pop();
            }
            List<int> nums = master.Pop();
            List<int> nums2 = master.Pop();
            foreach (int i in nums) {
                foreach (int j in nums2) {
                    retval.Add(i + j);
                }
            }
            master.Push(retval);
            return this.Permutations(master);
        }

        /// <summary>
        /// The input length is matched against the allowed sizes in ascending order. With sizes
        /// {2,4} and an input of length 3, Pad is called with 4.
        /// </summary>
        public virtual void Populate(Hexstring hex)
        {
            if (hex == null) return;

            List<int> sizes = new List<int>(ValidSizes);
            sizes.Sort((x, y) => x.CompareTo(y));
            Hexstring hex2 = new Hexstring();
            foreach (int size in sizes) {
                if (hex.Length <= size) {
                    hex2 = hex.Pad(size, "00");
                    break;
                } else {
                    // This only matters when the input is longer than every allowed size, in which
                    // case the largest is used.
                    hex2 = hex.Pad(sizes.Max(), "00");
                }
            }
            hex2 = hex2.Packed;
            this.InitDepthFirst(hex2);
            // The new content can change leaf lengths, so every cached offset in the tree is
            // dropped.
            Root.ClearOffsetCaches();
        }

        /// <summary>
        /// Returns only the leaves, left to right, which is the order their values take in
        /// ToHexstring.
        /// </summary>
        public List<HexParameter> FlattenTree()
        {
            serializedTree = new List<HexParameter>();
            if (IsNode) {
                serializedTree.Add(this);
                return serializedTree;
            } else {
                foreach (HexParameter HP in Children) {
                    serializedTree.AddRange(HP.FlattenTree());
                }
                return serializedTree;
            }
        }
        /// <summary>
        /// Each leaf takes the largest allowed size that still fits in what is left and passes the
        /// rest on. A leaf allowing {1,2} with 3 remaining takes 2 and hands on 1.
        /// </summary>
        public Hexstring InitDepthFirst(Hexstring hexString)
        {
            Hexstring retVal = hexString;
            if (IsNode) {
                // Sorting in place reorders the leaf's own size list to descending.
                this.ValidSizes.Sort((x, y) => y.CompareTo(x));
                foreach (Int32 size in ValidSizes) {
                    if (hexString.Length >= size) {
                        this.Hex = hexString.Substring(0, size);
                        retVal = hexString.Substring(size);
                        return retVal;
                    }
                }
                // When no size fits, the leaf keeps its old value and all remaining input goes to
                // the next leaf.
                return hexString;
            } else {
                foreach (HexParameter HP in Children) {
                    retVal = HP.InitDepthFirst(retVal);
                }
                return retVal;
            }
        }

        /// <summary>
        /// retrieves child parameter with name "key"
        /// </summary>
        /// <param name="key">name of child to retrieve</param>
        /// <returns>child parameter by name</returns>
        public HexParameter ChildParameterByName(string key)
        {
            if (IsNode) {
                return (Name == key) ? this : null;
            } else {
                if (Name == key) {
                    return this;
                }
                // The search is pre-order, so a matching ancestor or an earlier sibling subtree
                // wins over later ones.
                foreach (HexParameter child in Children) {
                    HexParameter match = child.ChildParameterByName(key);
                    if (match != null) {
                        return match;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Adding to a leaf turns it into an inner node, after which its own Hex is no longer read.
        /// </summary>
        public virtual void Add<T>(T hp) where T : HexParameter
        {
            Children.Add(hp);
            hp.Parent = this;
            Root.ClearOffsetCaches();
        }

        public virtual void Insert<T>(int index, T hp) where T : HexParameter
        {
            Children.Insert(index, hp);
            hp.Parent = this;
            Root.ClearOffsetCaches();
        }

        // Offsets are cached at every level relative to that level, so a change anywhere in the
        // tree can move offsets cached above it or beside it.
        private void ClearOffsetCaches()
        {
            offsetCache.Clear();
            foreach (HexParameter HP in Children) {
                HP.ClearOffsetCaches();
            }
        }

        /// <summary>
        /// The change is written back through Populate, so the new bytes are split across the
        /// leaves again.
        /// </summary>
        public void SetMemory(byte byteValue)
        {
            Hexstring hstr = this.ToHexstring();
            hstr.SetMemory(byteValue);
            this.Populate(hstr);
        }
        public HexParameter this[string childName] {
            get {
                return ChildParameterByName(childName);
            }
            // Throws when no child has this name, or when the match has no parent, such as the
            // root itself.
            set {
                HexParameter temp = ChildParameterByName(childName);
                HexParameter parent = temp.Parent;
                int childindex = temp.Parent.Children.FindIndex((HexParameter hp) => { return hp.Equals(temp); });
                parent.Children[childindex] = value;
                value.Parent = parent;
                Root.ClearOffsetCaches();
            }
        }
        /// <summary>
        /// Enumeration yields only the leaves, in tree order.
        /// </summary>
        public virtual IEnumerator GetEnumerator()
        {
            return FlattenTree().GetEnumerator();
        }
        public XmlSchema GetSchema()
        {
            return null;
        }
        /// <summary>
        /// The element text is converted to a Hexstring and fitted through Populate, then the end
        /// tag is consumed; names and structure come from the existing tree.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            this.Populate(reader.ReadString());
            reader.ReadEndElement();
        }
        /// <summary>
        /// Only the joined hex text is written, with no names or tree structure.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(this.ToString());
        }
        #region bitmask methods

        /// <summary>
        /// Retrieves the bits of the hex parameters that fall in the range of the provided mask
        /// </summary>
        /// <typeparam name="DefinitionType">desired return type (enum or primitive)</typeparam>
        /// <param name="hp">Hexparameter</param>
        /// <param name="mask">mask</param>
        /// <returns>bits in desired output type</returns>
        public static DefinitionType getBits<DefinitionType>(HexParameter hp, long mask)
        {
            // The whole parameter is read as one long, so it must fit within 8 bytes. An enum type
            // goes through Enum.ToObject, a primitive one through Convert.ChangeType.
            long longValue = hp.ToHexstring().ToLong();
            // For mask 0xF0 and a value of 0x3C, the masked value is 0x30, which shifts right by 4
            // to give 3.
            long definition = longValue & mask;                     //get bits where register equals one in the mask bitmap
            Hexstring temp = new Hexstring(definition);     //build hexstring out of that
            definition >>= temp.ShiftNumBits(mask);                  // shift right by the number of zero starting bits in the mask
            DefinitionType answer = typeof(DefinitionType).IsEnum ? (DefinitionType)Enum.ToObject(typeof(DefinitionType), definition)
                : (DefinitionType)Convert.ChangeType(definition, typeof(DefinitionType));   //convert to the requested type
            return answer;
        }

        /// <summary>
        /// Sets the bits of the hex parameter within the range of the mask to the discrete value given by definition
        /// </summary>
        /// <param name="hp">hex parameter whose bits will change</param>
        /// <param name="mask">mask defining the range of that will be changed</param>
        /// <param name="definition">new bit values for the masked region</param>
        /// <returns>resulting hex parameter</returns>
        public static HexParameter setBits(HexParameter hp, long mask, long definition)
        {
            // Changes hp in place and returns that same instance rather than a copy.
            Hexstring parameter = hp.ToHexstring();
            Hexstring replacementVal = parameter.SetBits(definition, mask);
            HexParameter answer = hp;
            answer.Populate(replacementVal);
            return answer;
        }
        #endregion
    }
}
