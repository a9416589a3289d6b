/*
 * Distributes a patch list round-robin over eight lists, so each entry lands in the list chosen by
 * its index modulo 8 and keeps its source order within that list.
 */
namespace DrariVex.Model
{
    using System.Collections.Generic;

    internal class SplitList
    {
        public List<Model.PatchItem> List1 { get; set; }

        public List<Model.PatchItem> List2 { get; set; }

        public List<Model.PatchItem> List3 { get; set; }

        public List<Model.PatchItem> List4 { get; set; }

        public List<Model.PatchItem> List5 { get; set; }

        public List<Model.PatchItem> List6 { get; set; }

        public List<Model.PatchItem> List7 { get; set; }

        public List<Model.PatchItem> List8 { get; set; }

        /// <summary>
        /// Example: eleven entries at indexes 0 to 10 put 0 and 8 in List1, 1 and 9 in List2, 2 and
        /// 10 in List3, and one each in List4 through List8, so sizes differ by at most one. An
        /// empty input leaves all eight lists empty, and a null input throws at patchlist.Count.
        /// </summary>
        public SplitList(List<Model.PatchItem> patchlist)
        {
            this.List1 = new List<Model.PatchItem>();
            this.List2 = new List<Model.PatchItem>();
            this.List3 = new List<Model.PatchItem>();
            this.List4 = new List<Model.PatchItem>();
            this.List5 = new List<Model.PatchItem>();
            this.List6 = new List<Model.PatchItem>();
            this.List7 = new List<Model.PatchItem>();
            this.List8 = new List<Model.PatchItem>();

            for (int i = 0; i < patchlist.Count; i++)
            {
                // Remainder 0 falls through to the final else, so List1 receives indexes 0, 8, 16
                // and so on.
                if ((i % 8) == 7)
                {
                    this.List8.Add(patchlist[i]);
                }
                else if ((i % 8) == 6)
                {
                    this.List7.Add(patchlist[i]);
                }
                else if ((i % 8) == 5)
                {
                    this.List6.Add(patchlist[i]);
                }
                else if ((i % 8) == 4)
                {
                    this.List5.Add(patchlist[i]);
                }
                else if ((i % 8) == 3)
                {
                    this.List4.Add(patchlist[i]);
                }
                else if ((i % 8) == 2)
                {
                    this.List3.Add(patchlist[i]);
                }
                else if ((i % 8) == 1)
                {
                    this.List2.Add(patchlist[i]);
                }
                else
                {
                    this.List1.Add(patchlist[i]);
                }
            }
        }
    }
}
