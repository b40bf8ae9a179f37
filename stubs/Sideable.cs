// Stand-in for the host application's two-sided value: one value per ear, either of which may be missing.
using System;
using System.Collections.Generic;

namespace Galmeria.Phoenix.BusinessLogic
{
    public enum StrictSide
    {
        Left,
        Right
    }

    public class Sideable<T>
        where T : class
    {
        public T Left { get; set; }
        public T Right { get; set; }

        public T Value(StrictSide side)
        {
            return side == StrictSide.Left ? this.Left : this.Right;
        }

        public bool HasSide(StrictSide side)
        {
            return this.Value(side) != null;
        }

        public void Assign(StrictSide side, T value)
        {
            if (side == StrictSide.Left)
            {
                this.Left = value;
            }
            else
            {
                this.Right = value;
            }
        }

        /// <summary>
        /// The sides that hold a value.
        /// </summary>
        public IEnumerable<StrictSide> StrictSides()
        {
            if (this.Left != null)
            {
                yield return StrictSide.Left;
            }

            if (this.Right != null)
            {
                yield return StrictSide.Right;
            }
        }

        public IEnumerable<T> AsEnumerable()
        {
            foreach (var side in this.StrictSides())
            {
                yield return this.Value(side);
            }
        }

        /// <summary>
        /// Runs the function on the sides that hold a value; the other sides stay empty.
        /// </summary>
        public Sideable<TResult> Select<TResult>(Func<T, TResult> selector)
            where TResult : class
        {
            var result = new Sideable<TResult>();
            foreach (var side in this.StrictSides())
            {
                result.Assign(side, selector(this.Value(side)));
            }

            return result;
        }
    }
}
