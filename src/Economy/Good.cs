/*
 * Holds one catalog good: its code, name, an extra-data dictionary, a durable flag, a type string
 * and a deleted flag. The good converts to and from a string-keyed dictionary. ToDictionary and
 * FromDictionary use the same six SerializingConstants keys, so the output of one can be read back
 * by the other. ToString prints the ToDictionary form.
 */
using System.Collections.Generic;


namespace Economy
{
    public class Good
    {

        private string code;
        private string name;
        private Dictionary<string, object> xData;
        private bool durable;
        private string type;
        private bool deleted;

        /// <summary>
        /// Private so that outside code must supply every value through the full constructor.
        /// FromDictionary can still use this constructor with an object initializer that sets the
        /// private fields directly.
        /// </summary>
        private Good()
        {
        }

        public Good(string code, string name, Dictionary<string, object> xData, bool durable, string type, bool deleted)
        {
            this.code = code;
            this.name = name;
            // Only the reference is stored, so the caller's dictionary and this good share one
            // map, and later edits through either are seen by both.
            this.xData = xData;
            this.durable = durable;
            this.type = type;
            this.deleted = deleted;
        }

        public string Code { get { return this.code; } private set { code = value; } }

        public string Name { get { return this.name; } private set { name = value; } }

        public Dictionary<string, object> XData { get { return this.xData; } private set { xData = value; } }

        // Flags
        public bool IsDurable { get { return this.durable; } private set { durable = value; } }
        public string Type { get { return this.type; } private set { type = value; } }
        public bool Deleted { get { return this.deleted; } private set { deleted = value; } }

        public Dictionary<string, object> ToDictionary()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();

            dict[SerializingConstants.CODE] = code;
            dict[SerializingConstants.NAME] = name;
            // The same xData reference goes into the output, so changing that inner map in the
            // returned dictionary also changes this good.
            dict[SerializingConstants.XDATA] = xData;

            dict[SerializingConstants.DURABLE] = durable;
            dict[SerializingConstants.TYPE] = type;
            dict[SerializingConstants.DELETED] = deleted;

            return dict;
        }

        public static Good FromDictionary(Dictionary<string, object> dictionary)
        {
            // A null input gives a null good instead of an exception, so callers must check the
            // result before using it.
            if (dictionary == null) { return null; }

            return new Good
            {
                code = DictionaryUtils.GetString(dictionary, SerializingConstants.CODE),
                name = DictionaryUtils.GetString(dictionary, SerializingConstants.NAME),
                xData = DictionaryUtils.GetDictionary(dictionary, SerializingConstants.XDATA),

                durable = DictionaryUtils.GetBool(dictionary, SerializingConstants.DURABLE),
                type = DictionaryUtils.GetString(dictionary, SerializingConstants.TYPE),
                deleted = DictionaryUtils.GetBool(dictionary, SerializingConstants.DELETED)
            };
        }

        public override string ToString()
        {
            return DictionaryUtils.Print(ToDictionary());
        }


    }
}
