/*
 * Queue that keeps at most Limit items by dropping the oldest on each Enqueue; with Limit 3,
 * enqueuing 1, 2, 3, 4 leaves 2, 3, 4.
 */
using System.Collections;
using System.Collections.Generic;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
  internal class FixedSizedQueue<T> : IEnumerable<T>
  {
    private Queue<T> q;

    public FixedSizedQueue(int limit)
    {
      q = new Queue<T>(limit);
      this.Limit = limit;
    }

    public int Limit { get; set; }

    public void Enqueue(T obj)
    {
      q.Enqueue(obj);
      while (q.Count > Limit)
      {
        q.Dequeue();
      }
    }

    public IEnumerator<T> GetEnumerator()
    {
      return q.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return q.GetEnumerator();
    }
  }
}
