/*
 * Unit test that drives RangeSet through Insert, Erase, Trim and Invert, checking either the
 * number of stored ranges or the exact list through Equals. The expected results show that ranges
 * sharing an endpoint merge on Insert, that Erase removes a span and can split a range, that Trim
 * clips to a window, and that Invert returns the uncovered gaps inside a window. The nested blocks
 * only scope the expectation lists; each step depends on the state left by the previous one.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DownloadAgent
{
    [TestClass]
    public class RangeSetTest
    {
        [TestMethod]
        public void TestRangeSet()
        {
            {
                RangeSet set = new RangeSet();
                set.Insert(new Range(10, 20));
                Assert.AreEqual(set.Count, 1);
                set.Insert(new Range(50, 60));
                Assert.AreEqual(set.Count, 2);
                set.Insert(new Range(30, 40));
                Assert.AreEqual(set.Count, 3);
                // (20,30) touches both [10,20] and [30,40], so the three join and the set becomes
                // {[10,40], [50,60]}.
                set.Insert(new Range(20, 30));
                Assert.AreEqual(set.Count, 2);
                // (40,50) closes the last gap, giving the single range [10,60]; the following
                // (0,10) extends it to [0,60].
                set.Insert(new Range(40, 50));
                Assert.AreEqual(set.Count, 1);
                set.Insert(new Range(0, 10));
                Assert.AreEqual(set.Count, 1);
                // A covering range, the same range again and the contained (1,90) all leave the
                // one range [0,100].
                set.Insert(new Range(0, 100));
                Assert.AreEqual(set.Count, 1);
                set.Insert(new Range(0, 100));
                Assert.AreEqual(set.Count, 1);
                set.Insert(new Range(1, 90));
                Assert.AreEqual(set.Count, 1);


                // Erasing a middle span splits [0,100] into two ranges that end and start at the
                // erased endpoints.
                set.Erase(new Range(20, 30));
                List<Range> l = new List<Range>() { new Range(0, 20), new Range(30, 100) };
                Assert.IsTrue(set.Equals(l));
                // (25,35) overlaps only the second range, so its start moves from 30 to 35.
                set.Erase(new Range(25, 35));
                {
                    List<Range> l2 = new List<Range>() { new Range(0, 20), new Range(35, 100) };
                    Assert.IsTrue(set.Equals(l2));

                    // (15,30) cuts the first range back to end at 15; the part past 20 was already
                    // gone.
                    set.Erase(new Range(15, 30));
                    {
                        List<Range> l3 = new List<Range>() { new Range(0, 15), new Range(35, 100) };
                        Assert.IsTrue(set.Equals(l3));
                        // (20,30) lies wholly in the gap between 15 and 35, so the set is
                        // unchanged.
                        set.Erase(new Range(20, 30));
                        {
                            List<Range> l4 = new List<Range>() { new Range(0, 15), new Range(35, 100) };
                            Assert.IsTrue(set.Equals(l4));
                            // (10,40) trims both neighbours: [0,15] becomes [0,10] and [35,100]
                            // becomes [40,100].
                            set.Erase(new Range(10, 40));
                            {
                                List<Range> l5 = new List<Range>() { new Range(0, 10), new Range(40, 100) };
                                Assert.IsTrue(set.Equals(l5));

                                // Erasing a span that covers every stored range empties the set.
                                set.Erase(new Range(0, 100));
                                Assert.AreEqual(set.Count, 0);

                                {
                                    RangeSet set2 = new RangeSet();
                                    set2.Insert(new Range(50, 60));
                                    set2.Insert(new Range(30, 40));
                                    set2.Insert(new Range(10, 20));
                                    set2.Insert(new Range(70, 80));
                                    Assert.AreEqual(set2.Count, 4);

                                    // (35,55) overlaps [30,40] and [50,60], merging them into
                                    // [30,60] and leaving 3 ranges.
                                    set2.Insert(new Range(35, 55));
                                    Assert.AreEqual(set2.Count, 3);
                                    // (15,35) joins [10,20] with [30,60] into [10,60].
                                    set2.Insert(new Range(15, 35));
                                    Assert.AreEqual(set2.Count, 2);
                                    // (55,75) joins [10,60] with [70,80], leaving only [10,80].
                                    set2.Insert(new Range(55, 75));
                                    Assert.AreEqual(set2.Count, 1);

                                    {
                                        // Ranges one apart, such as ending at 19 and starting at
                                        // 20, are not merged, so three separate ranges remain.
                                        RangeSet set3 = new RangeSet();
                                        set3.Insert(new Range(10, 19));
                                        set3.Insert(new Range(20, 29));
                                        set3.Insert(new Range(0, 9));
                                        Assert.AreEqual(set3.Count, 3);

                                        {
                                            RangeSet set4 = new RangeSet();
                                            set4.Insert(new Range(100, 200));
                                            {
                                                // Inverting over exactly the stored range leaves no
                                                // gaps.
                                                RangeSet set5 = set4.Invert(new Range(100, 200));
                                                Assert.AreEqual(set5.Count, 0);

                                                {
                                                    // Each Trim and Invert expectation below is computed
                                                    // from these same four ranges of length 10 with gaps
                                                    // of 10.
                                                    RangeSet set6 = new RangeSet();
                                                    set6.Insert(new Range(10, 20));
                                                    set6.Insert(new Range(30, 40));
                                                    set6.Insert(new Range(50, 60));
                                                    set6.Insert(new Range(70, 80));

                                                    {
                                                        // A window that covers every range returns all four
                                                        // unchanged.
                                                        RangeSet set7 = set6.Trim(new Range(0, 100));
                                                        {
                                                            List<Range> l6 = new List<Range>() { new Range(10, 20), new Range(30, 40), new Range(50, 60), new Range(70, 80) };
                                                            Assert.IsTrue(set7.Equals(l6));
                                                            {
                                                                // (35,75) clips [30,40] to [35,40] and [70,80] to
                                                                // [70,75], keeping [50,60] whole.
                                                                RangeSet set8 = set6.Trim(new Range(35, 75));
                                                                {
                                                                    List<Range> l7 = new List<Range>() { new Range(35, 40), new Range(50, 60), new Range(70, 75) };
                                                                    Assert.IsTrue(set8.Equals(l7));
                                                                    {
                                                                        // In the window (20,50), [10,20] and [50,60] only
                                                                        // touch the edges, and the expected result drops
                                                                        // them, keeping just [30,40].
                                                                        RangeSet set9 = set6.Trim(new Range(20, 50));
                                                                        {
                                                                            List<Range> l8 = new List<Range>() { new Range(30, 40) };
                                                                            Assert.IsTrue(set9.Equals(l8));
                                                                            {
                                                                                // Invert over (0,100) yields each gap between stored
                                                                                // ranges plus the uncovered ends [0,10] and
                                                                                // [80,100].
                                                                                RangeSet set10 = set6.Invert(new Range(0, 100));
                                                                                {
                                                                                    List<Range> l9 = new List<Range>() { new Range(0, 10), new Range(20, 30), new Range(40, 50), new Range(60, 70), new Range(80, 100) };
                                                                                    Assert.IsTrue(set10.Equals(l9));
                                                                                    {
                                                                                        // Both edges of (15,55) fall inside stored ranges,
                                                                                        // so only the two interior gaps [20,30] and [40,50]
                                                                                        // are returned.
                                                                                        RangeSet set11 = set6.Invert(new Range(15, 55));
                                                                                        {
                                                                                            List<Range> l10 = new List<Range>() { new Range(20, 30), new Range(40, 50) };
                                                                                            Assert.IsTrue(set11.Equals(l10));
                                                                                        }

                                                                                    }

                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
