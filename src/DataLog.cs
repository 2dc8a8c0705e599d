/*
 * Keeps a list of action entries, each an ArrayList of DataCell, with a position index. Trim
 * removes the newest entry when it matches the one before it cell for cell, in the same order, and
 * moves index back by one.
 */
using System;
using System.Collections;


class DataLog
{
    public ArrayList acts; 
    public int index;

    public DataLog()
    {
        acts = new ArrayList();
        index = 0;
    }
    
    public void Trim()
    {
      if (acts.Count < 2) return;
      ArrayList l1 = (ArrayList)acts[acts.Count - 2];
      ArrayList l2 = (ArrayList)acts[acts.Count - 1];
      // Entries of different lengths never match. For equal lengths, one differing cell at any
      // position is enough to keep the newest entry.
      if (l1.Count != l2.Count) return;
      for (int i = 0; i < l1.Count; i++)
      {
        DataCell c1 = (DataCell)l1[i];
        DataCell c2 = (DataCell)l2[i];
        if (!c1.Equals(c2)) return;
      }
      acts.Remove(l2);
      index--;
      
    }
    
}
