/*
 * An immutable named integer value stamped with a date, which CountersCollection sums into per-day
 * totals.
 */
using System;

namespace Economy
{
    public class Counter
    {
    	private string name;
    	private int val;
    	private System.DateTime date;

    	/// <summary>
    	/// Leaves a null name, zero and default(DateTime).
    	/// </summary>
    	public Counter()
    	{
    	}


        public Counter(string name, int val, DateTime date) 
    	{
            this.name = name;
            this.val = val;
            this.date = date;
    	}

        public string Name
        {
            get
            {
                return name;
            }
            
        }

        public int Val
        {
            get
            {
                return val;
            }
        }

        public System.DateTime Date
        {
            get
            {
                return date;
            }
        }
    }
}
