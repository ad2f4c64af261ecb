/*
 * Integer ranges and a sorted set of disjoint ranges, used to track which parts of a file are
 * covered. A Range is half-open, [start, end), and CompareTo treats any two overlapping ranges as
 * equal. Ranges that only touch, or lie apart, order as before or after. RangeSet keeps its ranges
 * sorted in a SortedArray and finds the affected slice with lower_bound and upper_bound searches
 * on one-unit probe ranges. Insert merges overlapping and adjacent ranges into one. Erase, Trim,
 * Extend and Invert give removal, intersection, widening and complement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace DownloadAgent
{
    [Serializable]
    public struct Range : IComparable<Range>
    {
        public long start;
        public long end;
        /// <summary>
        /// The setter moves `end` and keeps `start`, e.g. start 10 with count 5 gives end 15.
        /// </summary>
        public long count
        {
            get
            {
                return end - start;
            }
            set
            {
                end = start + value;
            }
        }
        public override string ToString()
        {
            return start + "~" + end;
        }
        public Range(long _start, long _end)
        {
            start = _start; end = _end;
        }
        /// <summary>
        /// Returns 0 for any overlap, not only equality. Touching ranges such as 0~5 and 5~8
        /// compare as -1, because end is exclusive.
        /// </summary>
        public int CompareTo(Range obj)
        {
            if (end <= obj.start) return -1;
            if (obj.end <= start) return 1;
            return 0;
        }
        /// <summary>
        /// Gives the intersection, or 0~0 when the ranges do not overlap, e.g. 0~10 with 5~20 gives
        /// 5~10.
        /// </summary>
        public Range GetOverlapped(Range obj)
        {
            Range ret;
            if (end > obj.start && obj.end > start)
            {
                ret.start = Math.Max(start, obj.start);
                ret.end = Math.Min(end, obj.end);
            }
            else
            {
                ret.start = 0; ret.end = 0;
            }
            return ret;
        }
        public static Range Empty = new Range(0, 0);
    }
    [Serializable]
    public class RangeSet: IEnumerable<Range>
    {
        private SortedArray<Range> buffer;

        public RangeSet() { buffer = new SortedArray<Range>(); }
        public RangeSet(RangeSet rs) { buffer = new SortedArray<Range>(rs.buffer); }

        public IEnumerator<Range> GetEnumerator()
        {
            for (int i = 0; i < buffer.Count; i++)
            {
                yield return buffer[i];
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        public int Count { get { return buffer.Count; } }
        /// <summary>
        /// Front, Back and WholeRange expect a non-empty set.
        /// </summary>
        public Range Front{	get{return buffer[0];}}
		public Range Back { get{return buffer[buffer.Count-1]; }}
        /// <summary>
        /// Spans from the first start to the last end, including any gaps between ranges.
        /// </summary>
        public Range WholeRange
		{
			get
			{
                Range range;
                range.start = buffer[0].start;
                range.end = buffer[buffer.Count - 1].end;
				return range;
			}
		}
        /// <summary>
        /// The probe is the one unit just before `elem.start`, so a stored range ending exactly at
        /// `elem.start` overlaps it and is merged. The guard keeps the subtraction from overflowing
        /// at long.MinValue.
        /// </summary>
        private int GetLowerBound(Range elem, out Range rLow)
        {
            rLow.start = elem.start > long.MinValue ? elem.start - 1 : elem.start;
            rLow.end = rLow.start + 1;
            return buffer.lower_bound(rLow);
        }
        /// <summary>
        /// The mirror of GetLowerBound: the probe is the unit just after `elem.end`, and the guard
        /// stops overflow at long.MaxValue.
        /// </summary>
        private int GetUpperBound(Range elem, out Range rUpp)
        {
            rUpp.end = elem.end < long.MaxValue ? elem.end + 1 : elem.end;
            rUpp.start = rUpp.end - 1;
            return buffer.upper_bound(rUpp);
        }
		public void Clear()
		{
            buffer.Clear();
		}
        /// <summary>
        /// Example: with {0~5, 12~20}, inserting 5~12 gives probes 4~5 and 12~13. The probes
        /// overlap both stored ranges, so e becomes 0~20. Both old ranges are erased, and the set
        /// becomes {0~20}. Ranges with a count of zero are ignored.
        /// </summary>
        public void Insert(Range elem)
        {
            if (elem.count == 0)
                return;
            Range e = elem;
            Range rLow, rUpp;
            int i = GetLowerBound(elem, out rLow);
            int j = GetUpperBound(elem, out rUpp);
            if (i < buffer.Count && rLow.CompareTo(buffer[i]) == 0)
            {
                e.start = buffer[i].start;
            }
            if (buffer.Count > 0 && j > 0 && rUpp.CompareTo(buffer[j - 1]) == 0)
            {
                e.end = buffer[j - 1].end;
            }
            if (i < j)
            {
                buffer.Erase(i, j);
            }
            buffer.Insert(e);
        }
        /// <summary>
        /// Unlike Insert, the probes sit inside the erased range, so ranges that only touch it are
        /// left alone. Example: {0~10} minus 3~5 erases 0~10 and reinserts the remainders 0~3
        /// (left) and 5~10 (right).
        /// </summary>
        public void Erase(Range range)
        {
            Range rLow = new Range{
                start = range.start,
                end = range.start + 1
            };
            Range rUpp = new Range{
                end = range.end,
                start = range.end - 1
            };
            int i = buffer.lower_bound(rLow);
            int j = buffer.upper_bound(rUpp);
            Range left = Range.Empty;
            Range right = Range.Empty;
            if (i < buffer.Count && buffer[i].start < range.start )
            {
                left.start = buffer[i].start;
                left.end = range.start;
            }
            if (buffer.Count > 0 && j > 0 && range.end < buffer[j - 1].end)
            {
                right.start = range.end;
                right.end = buffer[j - 1].end;
            }
            if (i < j)
            {
                buffer.Erase(i, j);
            }
            if (left.count > 0)
            {
                buffer.Insert(left);
            }
            if (right.count > 0)
            {
                buffer.Insert(right);
            }
        }
        /// <summary>
        /// Returns a new set holding each stored range clipped to `range`, e.g. {0~5, 8~20} trimmed
        /// to 3~10 gives {3~5, 8~10}. The set itself is unchanged.
        /// </summary>
        public RangeSet Trim(Range range)
        {
            RangeSet ret = new RangeSet();
            Range rLow = new Range{
                start = range.start,
                end = range.start + 1
            };
            Range rUpp = new Range{
                end = range.end,
                start = range.end - 1
            };
            int i = buffer.lower_bound(rLow);
            int j = buffer.upper_bound(rUpp);
            for (int k = i; k < j; k++)
            {
                Range elem = buffer[k].GetOverlapped(range);
                ret.Insert(elem);
            }
            return ret;
        }
        /// <summary>
        /// Only the outer edges move outward; inner ranges are copied as they are. Example: {5~8,
        /// 10~12} extended by 0~20 gives {0~8, 10~20}. An empty set stays empty, and a single range
        /// becomes its union span with `range`.
        /// </summary>
        public RangeSet Extend(Range range)
        {
            RangeSet ret = new RangeSet();
            if (buffer.Count > 0)
            {
                Range front = Front;
                front.start = Math.Min(front.start, range.start);
                if (buffer.Count == 1)
                {
                    front.end = Math.Max(front.end, range.end);
                    ret.Insert(front);
                    return ret;
                }
                ret.Insert(front);
                for (int i = 1; i < buffer.Count - 1; i++)
                {
                    ret.Insert(buffer[i]);
                }
                Range back = Back;
                back.end = Math.Max(back.end, range.end);
                ret.Insert(back);
            }
            return ret;
        }
        /// <summary>
        /// Returns the parts of `range` not covered. `u.start` walks past each stored range and
        /// emits the gap before it. Example: {2~4, 6~8} inverted over 0~10 gives {0~2, 4~6, 8~10}.
        /// When the last stored range runs past range.end, `u.start` ends beyond `u.end` and no
        /// tail is added.
        /// </summary>
        public RangeSet Invert(Range range)
        {
            RangeSet ret = new RangeSet();
            Range rLow = new Range{
                start = range.start,
                end = range.start + 1
            };
            Range rUpp = new Range{
                end = range.end,
                start = range.end - 1
            };
            int start = buffer.lower_bound(rLow);
            int end = buffer.upper_bound(rUpp);
            Range u = range;
            for (int i = start; i < end; i++)
            {
                if (u.start < buffer[i].start)
                {
                    Range e;
                    e.start = u.start;
                    e.end = buffer[i].start;
                    ret.Insert(e);
                }
                u.start = buffer[i].end;
            }
            if (u.start < u.end)
            {
                ret.Insert(u);
            }
            return ret;
        }
		/// <summary>
		/// Together with IEnumerable, this lets a RangeSet be filled with collection-initializer
		/// syntax.
		/// </summary>
		public void Add(object obj)
		{
			Insert((Range)obj);
		}
		/// <summary>
		/// Calls to Verify and Dump are removed at compile time unless DEBUG is defined.
		/// </summary>
		[Conditional("DEBUG")]
		public void Verify()
		{
            IEnumerator<Range> e = buffer.GetEnumerator();
            if (e.MoveNext())
            {
                Range r = e.Current;
                while (e.MoveNext())
                {
                    Range q = e.Current;
                }
            }
        }
		/// <summary>
		/// True only when both hold the same ranges in the same order.
		/// </summary>
		public bool Equals(List<Range> ranges)
		{
			if (buffer.Count != ranges.Count)
				return false;
			for (int i = 0; i < buffer.Count; i++)
			{
				if (buffer[i].start != ranges[i].start || buffer[i].end != ranges[i].end)
					return false;
			}
			return true;
		}
		[Conditional("DEBUG")]
		public void Dump()
		{
			foreach (Range r in buffer)
			{
			}
		}
    }
}
