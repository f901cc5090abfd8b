using System;
using System.Collections.Generic;

namespace qualetro.net
{
    /// <summary>
    /// Helps using DSN in SMTP
    /// </summary>
    public class DsnRecipient
    {
        /// <summary>
        /// Recipient address
        /// </summary>
        public string Address { get; set; } = "";

        /// <summary>
        /// orcpt mailbox
        /// </summary>
        public string Orcpt { get; set; } = "";

        /// <summary>
        /// Notify values, comma-separated
        /// </summary>
        public string Notify
        {
            get
            {
                // The '^' separator used in the ToString form is turned back into commas, and the
                // value is returned in upper case, e.g. "success^failure" gives "SUCCESS,FAILURE".
                return notify.ToUpper().Replace('^', ',');
            }
            set
            {
                notify = value;
            }
        }

        /// <summary>
        /// Parses DSN string into DsnRecipient object
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static DsnRecipient Parse(string str)
        {
            // address|orcpt|notify
            DsnRecipient rec = new DsnRecipient();
            // Any number of fields other than one, two or three leaves every field empty, e.g.
            // "a|b|c|d".
            string[] a = str.Split('|');
            switch (a.Length)
            {
                case 3:
                    rec.Address = a[0].Trim();
                    rec.Orcpt = a[1].Trim();
                    rec.Notify = a[2].Trim();
                    break;
                case 2:
                    rec.Address = a[0].Trim();
                    rec.Orcpt = a[1].Trim();
                    break;
                case 1:
                    rec.Address = a[0].Trim();
                    break;
            }
            return rec;
        }

        /// <summary>
        /// Converts DsnRecipient to string to be used in various DSN commands
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {

            // Commas in notify are stored as '^' so that the recipient string can sit inside a
            // comma-separated list. The raw field is used here, not the upper-cased property.
            return string.Format("{0}|{1}|{2}", Address, Orcpt, notify.Replace(',', '^'));

        }

        private string notify = "";
        
        /// <summary>
        /// Constructor with address parameter
        /// </summary>
        /// <param name="address"></param>
        public DsnRecipient(string address)
        {
            Address = address;
        }

        /// <summary>
        /// Empty constructor
        /// </summary>
        public DsnRecipient()
        {
        }
    }
    
    /// <summary>
    /// List of DsnRecipients
    /// </summary>
    public class DsnRecipientList : List<DsnRecipient>
    {
        /// <summary>
        /// Converts list to string
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            List<string> list = new List<string>();
            foreach (DsnRecipient item in this)
            {
                list.Add(item.ToString());
            }
            return string.Join(",", list.ToArray());
        }

        /// <summary>
        /// Parses comma-separated string into objects
        /// </summary>
        /// <param name="str"></param>
        public void FromCommaString(string str)
        {
            Clear();
            // This split matches DsnRecipientList.ToString. Commas inside an address or orcpt
            // would break the round trip. An empty string gives one recipient with an empty
            // address.
            foreach (string s in str.Split(','))
            {
                Add(DsnRecipient.Parse(s));
            }
        }

        /// <summary>
        /// Gets all recipient addresses in comma-separted string
        /// </summary>
        /// <returns></returns>
        public string GetCommaSeparatedAddresses()
        {
            List<string> list = new List<string>();
            foreach (DsnRecipient item in this)
            {
                list.Add(item.Address);
            }
            return string.Join(",", list.ToArray());
        }
        
        /// <summary>
        /// Gets all recipient addresses into the list
        /// </summary>
        /// <returns></returns>
        public string[] GetAddresses()
        {
            List<string> list = new List<string>();
            foreach (DsnRecipient item in this)
            {
                list.Add(item.Address);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Gets the index of an item with specific address
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public int IndexOf(string address)
        {
            for (int i = 0; i < Count; i++)
            {
                // Addresses are matched case-insensitively using the current culture, and the
                // first match wins.
                if (string.Compare(this[i].Address, address, true) == 0)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Removes item from list by its address
        /// </summary>
        /// <param name="address"></param>
        /// <exception cref="Exception"></exception>
        public void RemoveByAddress(string address)
        {
            int idx = IndexOf(address);
            // Removing an address that is not in the list is treated as an error rather than
            // ignored.
            if (idx == -1)
                throw new Exception("Item not found");
            RemoveAt(idx);
        }
    }
}
