namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Define a class for tuple, an ordered list of given values in the user defined order. 
    /// </summary>
    /// <remarks>This class is similar to C# 4.0 Tuple. Having this functionality into this class 
    /// so that it can be used with .Net Framework 3.5 also.</remarks>
    /// <typeparam name="T"></typeparam>
    /// <seealso cref="System.IEquatable{IXVEVO.TouchpointAnalyticsClient.Commons.Helper.NTuple{T}}" />
    public class NTuple<T> : IEquatable<NTuple<T>> 
    {
        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="values">T type of list tuple of given values.</param>
        public NTuple(IEnumerable<T> values)
        {
            // Copies the values into an array, so later changes to the source sequence do not
            // affect equality or the hash.
            this.Values = values.ToArray();
        }

        /// <summary>
        /// The values of the tuple.
        /// </summary>
        public readonly T[] Values;

        /// <summary>
        /// Equalses the given object
        /// </summary>
        /// <param name="other">
        /// The other.
        /// </param>
        /// <returns>
        /// True if equals, false if not.
        /// </returns>
        public bool Equals(NTuple<T> other)
        {
            if (object.ReferenceEquals(this, other))
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }

            var length = Values.Length;
            if (length != other.Values.Length)
            {
                return false;
            }

            // Compares element by element with object.Equals, so two null entries count as equal.
            for (int i = 0; i < length; i++)
            {
                if (!object.Equals(Values[i], other.Values[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether the specified Object is equal to the current Object.
        /// </summary>
        /// <param name="obj">
        /// The Object to compare with the current Object.
        /// </param>
        /// <returns>
        /// true if the specified Object is equal to the current
        /// Object; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            // An object of another type becomes null under the as cast and compares unequal.
            return (obj != null) && Equals(obj as NTuple<T>);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current Object.
        /// </returns>
        public override int GetHashCode()
        {
            // Order-sensitive hash seeded at 17 and multiplied by 37 per element. For values with
            // hashes 1 and 2 it gives (17*37+1)*37+2 = 23312. Null elements count as 0. Overflow
            // wraps around because the project does not enable checked arithmetic.
            return Values.Aggregate(17, (current, value) => (current * 37) + (value != null ? value.GetHashCode() : 0));
        }
    }
}
