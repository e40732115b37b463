/*
 * Holds one message a player has received, made up of a code, type, date, title, body, sender
 * identifiers, an economy digest and two lists of account adjustments (currency and goods). Only
 * the acknowledged flag can change after construction, through IsAcknowledged or
 * AcknowledgeMessage. ToDictionary and FromDictionary use matching SerializingConstants keys and
 * store the two enums, the type and the sender Snid, as member names. ToString prints the
 * dictionary form.
 */
using System.Collections.Generic;
using System;

namespace Economy
{

    /**
     * This class holds information related to messages an user has received, such as amounts of currency granted.
     */
    public class PlayerMessage
    {
        private PlayerMessageType type;
        private string code;
        private DateTime date;
        private string title;
        private string message;
        private bool acknowledged;
        private Snid senderSnid;
        private string senderZid;
        private List<AccountAdjustmentRecord> currencyAdjustments;
        private List<AccountAdjustmentRecord> goodAdjustments;
        private string economyDigest;

        // Constructors
        public PlayerMessage(string code, PlayerMessageType type, DateTime date, string title, string message,
                                Snid senderSnid, string senderZid, List<AccountAdjustmentRecord> currencyAdjustments,
                                List<AccountAdjustmentRecord> goodAdjustments, bool acknowledged, string economyDigest)
        {
            // Lists are stored by reference, not copied. Either adjustment list may be null, and
            // getAllAdjustments and ToDictionary both allow for that.
            this.code = code;
            this.type = type;
            this.date = date;
            this.title = title;
            this.message = message;
            this.senderSnid = senderSnid;
            this.senderZid = senderZid;
            this.currencyAdjustments = currencyAdjustments;
            this.goodAdjustments = goodAdjustments;
            this.acknowledged = acknowledged;
            this.economyDigest = economyDigest;
        }

        // Getters and Setters

        public PlayerMessageType Type { get { return this.type; } private set { type = value; } }

        public string Code { get { return this.code; } private set { code = value; } }

        public DateTime Date { get { return this.date; } private set { date = value; } }

        public string Title { get { return this.title; } private set { title = value; } }

        public string Message { get { return this.message; } private set { message = value; } }

        /// <summary>
        /// The only property with a public setter, so acknowledgement is the one state that can
        /// change after construction.
        /// </summary>
        public bool IsAcknowledged { get { return this.acknowledged; } set { acknowledged = value; } }

        public Snid SenderSnid { get { return this.senderSnid; } private set { senderSnid = value; } }

        public string SenderZid { get { return this.senderZid; } private set { senderZid = value; } }

        public List<AccountAdjustmentRecord> CurrencyAdjustments { get { return this.currencyAdjustments; } private set { currencyAdjustments = value; } }

        public List<AccountAdjustmentRecord> GoodAdjustments { get { return this.goodAdjustments; } private set { goodAdjustments = value; } }

        public string EconomyDigest { get { return this.economyDigest; } private set { economyDigest = value; } }

        public List<AccountAdjustmentRecord> getAllAdjustments()
        {
            // Builds a fresh list: good adjustments first, then currency adjustments, skipping any
            // list that is null. Example: goods [g1] and currency [c1, c2] give [g1, c1, c2]; with
            // both lists null, the result is empty rather than null.
            List<AccountAdjustmentRecord> allAdjustments = new List<AccountAdjustmentRecord>(0);
            if (goodAdjustments != null) allAdjustments.AddRange(goodAdjustments);
            if (currencyAdjustments != null) allAdjustments.AddRange(currencyAdjustments);
            return allAdjustments;
        }

        public void AcknowledgeMessage()
        {
            // Sets the flag only on this object; nothing in this class sends or saves the change.
            this.IsAcknowledged = true;
        }

        // Public Utility Functions

        public Dictionary<string, object> ToDictionary()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();

            // Mail specific

            dict[SerializingConstants.CODE] = code;
            // Both enums are written as member names because FromDictionary reads them back with
            // Enum.Parse; senderSnid must be set for this call to succeed.
            dict[SerializingConstants.TYPE] = type.ToString();
            dict[SerializingConstants.DATE] = DateUtils.DateToISO8601(date);
            dict[SerializingConstants.TITLE] = title;
            dict[SerializingConstants.MESSAGE] = message;
            dict[SerializingConstants.SENDER_SNID] = senderSnid.ToString();
            dict[SerializingConstants.SENDER_ZID] = senderZid;
            dict[SerializingConstants.ACKNOWLEDGED] = acknowledged;
            dict[SerializingConstants.ECONOMY_DIGEST] = economyDigest;

            // Convert inner classes if they aren't null
            if (currencyAdjustments != null)
            {
                List<object> currencyAdjustmentsList = new List<object>(currencyAdjustments.Count);
                foreach (AccountAdjustmentRecord a in currencyAdjustments)
                {
                    currencyAdjustmentsList.Add(a.ToDictionary());
                }
                dict[SerializingConstants.CURRENCY_ADJUSTMENTS] = currencyAdjustmentsList;
            }

            if (goodAdjustments != null)
            {
                List<object> goodAdjustmentsList = new List<object>(goodAdjustments.Count);
                foreach (AccountAdjustmentRecord a in goodAdjustments)
                {
                    goodAdjustmentsList.Add(a.ToDictionary());
                }
                dict[SerializingConstants.GOOD_ADJUSTMENTS] = goodAdjustmentsList;
            }

            return dict;
        }

        public static PlayerMessage FromDictionary(Dictionary<string, object> dictionary)
        {
            if (dictionary == null) { return null; }

            // Values are read into locals and passed to the public constructor, so the argument
            // order must match its signature, with code before type.
            string code = DictionaryUtils.GetString(dictionary, SerializingConstants.CODE);
            // Enum.Parse throws when the stored name is null or is not a member of
            // PlayerMessageType; the same holds for Snid below. A bad value stops the whole read
            // instead of giving a default.
            PlayerMessageType type = (PlayerMessageType)Enum.Parse(typeof(PlayerMessageType), DictionaryUtils.GetString(dictionary, SerializingConstants.TYPE));
            DateTime date = DateUtils.DateFromISO8601(DictionaryUtils.GetString(dictionary, SerializingConstants.DATE));
            string title = DictionaryUtils.GetString(dictionary, SerializingConstants.TITLE);
            string message = DictionaryUtils.GetString(dictionary, SerializingConstants.MESSAGE);
            Snid senderSnid = (Snid)Enum.Parse(typeof(Snid), DictionaryUtils.GetString(dictionary, SerializingConstants.SENDER_SNID));
            string senderZid = DictionaryUtils.GetString(dictionary, SerializingConstants.SENDER_ZID);
            bool acknowledged = DictionaryUtils.GetBool(dictionary, SerializingConstants.ACKNOWLEDGED);
            string economyDigest = DictionaryUtils.GetString(dictionary, SerializingConstants.ECONOMY_DIGEST);

            // Entries that are not string-keyed dictionaries are skipped, so the rebuilt list can
            // be shorter than the stored one; order is kept.
            List<object> currencyAdjustmentsListObject = DictionaryUtils.GetList(dictionary, SerializingConstants.CURRENCY_ADJUSTMENTS);
            List<AccountAdjustmentRecord> currencyAdjustmentsList = new List<AccountAdjustmentRecord>(currencyAdjustmentsListObject.Count);
            foreach (object o in currencyAdjustmentsListObject)
            {
                if (o is Dictionary<string, object>)
                {
                    currencyAdjustmentsList.Add(AccountAdjustmentRecord.FromDictionary((Dictionary<string, object>)o));
                }
            }

            // Goods are rebuilt the same way as currency adjustments, into a separate list.
            // getAllAdjustments later joins the two, goods first.
            List<object> goodAdjustmentsListObject = DictionaryUtils.GetList(dictionary, SerializingConstants.GOOD_ADJUSTMENTS);
            List<AccountAdjustmentRecord> goodAdjustmentsList = new List<AccountAdjustmentRecord>(goodAdjustmentsListObject.Count);
            foreach (object o in goodAdjustmentsListObject)
            {
                if (o is Dictionary<string, object>)
                {
                    goodAdjustmentsList.Add(AccountAdjustmentRecord.FromDictionary((Dictionary<string, object>)o));
                }
            }

            return new PlayerMessage(code, type, date, title, message, senderSnid, senderZid, currencyAdjustmentsList, goodAdjustmentsList, acknowledged, economyDigest);
        }

        public override string ToString()
        {
            // Serializes the whole message on each call.
            return DictionaryUtils.Print(ToDictionary());
        }

    }
}
