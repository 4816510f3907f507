using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.ZenlaTro.Iso.Data
{
    ///<summary>
    /// Class Combination
    ///</summary>
    ///<typeparam name="T"></typeparam>
    public class Combination<T> : System.Collections.CollectionBase
    {
        #region constructor

        /// <summary>
        /// _length comes from the source count. A null source gives 0, so only a size of 0 yields a
        /// result, the empty combination.
        /// </summary>
        public Combination(IEnumerable<T> source, int size)
        {
            _source = source;
            _length = _source == null ? 0 : _source.Count();
            CalculateCombinations(size);
        }

        /// <summary>
        /// The caller gives length. It must not exceed the source count, or ElementAt throws.
        /// </summary>
        public Combination(IEnumerable<T> source, int size, int length)
        {
            _source = source;
            _length = length;
            CalculateCombinations(size);
        }

        public Combination(IEnumerable<T> source, Pair<int> size)
        {
            _source = source;
            _length = _source == null ? 0 : _source.Count();
            CalculateCombinations(size);
        }

        public Combination(IEnumerable<T> source, int length, Pair<int> size)
        {
            _source = source;
            _length = length;
            CalculateCombinations(size);
        }
        #endregion

        #region public methods

        ///<summary>
        /// Add combination to list
        ///</summary>
        ///<param name="combArray"></param>
        public void Add(T[] combArray)
        {
            // Stores a copy because DoCalculation keeps overwriting the same buffer.
            T[] tempCombArray = (T[])combArray.Clone();
            InnerList.Add(tempCombArray);
        }

        /// <summary>
        /// return all the result combination
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public IEnumerable<T> this[int i]
        {
            get
            {
                return InnerList[i] as IEnumerable<T>;
            }
        }

        ///<summary>
        /// Get combination set.
        ///</summary>
        ///<param name="combs"></param>
        ///<param name="size"></param>
        ///<param name="used"></param>
        ///<param name="count"></param>
        ///<param name="start"></param>
        public void DoCalculation(T[] combs, int size, bool[] used, int count, int start)
        {
            // if count equal with size, mean arrive to and result, will add to results
            if (count == size)
            {
                Add(combs);
                return;
            }
            // The upper bound leaves enough elements to fill the remaining slots. For example,
            // length 4 and size 2 at count 0 try i = 0 to 2.
            for (int i = start; i <= _length - size + count; i++)
            {
                if (used[i] == false)
                {
                    combs[count] = _source.ElementAt(i);
                    used[i] = true;

                    DoCalculation(combs, size, used, count + 1, i + 1);

                    used[i] = false;
                }
            }
        }

        ///<summary>
        /// Caculate combination result with given size.
        ///</summary>
        ///<param name="size"></param>
        public void CalculateCombinations(int size)
        {
            // if size is greater than length is source, is illegal
            if (size > _length)
            {
                return;
            }

            bool[] used = new bool[_length];
            for (int i = 0; i < used.Length; i++)
            {
                used[i] = false;
            }

            // Results come out in source order. For example, {a,b,c} with size 2 gives ab, ac, bc.
            T[] combs = new T[size];
            // calculate
            DoCalculation(combs, size, used, 0, 0 );

        }

        ///<summary>
        /// Caculate combination result with given size range.
        ///</summary>
        ///<param name="sizePair"></param>
        public void CalculateCombinations(Pair<int> sizePair)
        {
            bool[] used = new bool[_length];
            for (int i = 0; i < used.Length; i++)
            {
                used[i] = false;
            }

            // Sizes run upward, so the first size over _length ends the loop and leaves the
            // smaller sizes' results in place.
            for (int size = sizePair.First; size <= sizePair.Second; size++)
            {
                // if size is greater than length is source, is illegal
                if (size > _length)
                {
                    return;
                }
                T[] combs = new T[size];

                // calculate
                DoCalculation(combs, size, used, 0, 0);
            }


        }
        #endregion

        #region fileds

        IEnumerable<T> _source;
        private int _length;

        #endregion


    }
}
