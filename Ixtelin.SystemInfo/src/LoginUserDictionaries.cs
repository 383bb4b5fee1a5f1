/*
 * Keeps a sorted list from user name to a start time, and either reports the milliseconds elapsed
 * since a user's start time or resets that time to now.
 */
using System;
using System.Collections;

namespace Ixtelin.SystemInfo
{
    public class LoginUserDictionaries : SortedList
    {
        public int TimeHasPassed(String userName)
        {
            int index = this.IndexOfKey(userName);
            // The user name must already be a key and its value must be a DateTime; otherwise the
            // index lookup or the cast fails.
            TimeSpan interval = DateTime.Now - (DateTime)this.GetByIndex(index);
            return (int)interval.TotalMilliseconds;
        }

        public void ResetStartingTime(String userName)
        {
            if (ContainsKey(userName))
            {
                int index = this.IndexOfKey(userName);

                this.SetByIndex(index, DateTime.Now);
            }
        }
    }
}
