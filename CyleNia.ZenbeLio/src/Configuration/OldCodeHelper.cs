using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.ZenbeLio.Configuration {
    /// <summary>
    /// This class contains extension methods that are useful for the Client's configuration code.
    ///
    /// Normally I would make a single extension class, such as a ZenbeLioExtensions.cs.  However
    /// this one is unusual.  It contains extension methods that work like the extension methods
    /// provided by C# 3.0 in .NET 3.5.  C# 3.0 methods are implemented using language constructs
    /// but are actually just normal methods.  The exact same extension methods will work in C#
    /// 2.0 as well.  The only difference is you don't get as many automatic syntax sugar benefits
    /// that make them really nice to work with.  
    ///
    /// So what is the point of this class?  Let's say you started a project using .NET 3.0 but
    /// want to upgrade part of the code to take advantage of .NET 3.5's features.  Old code will
    /// be written using .NET 3.0 constructs and will not be able to easily use the features
    /// implemented by .NET 3.5.  You could change them, but the advantages of the new features
    /// are small until you change ALL of the code to use the new features, that doesn't make
    /// much sense.  You see?  This is here so that we can use the improvements of .NET 3.5 on
    /// this code, without a huge cost now.  As we update more code to take advantage of .NET 3.5
    /// we will gradually fold the extensions in here back into their normal files and remove
    /// duplicated or obsolete extensions.
    /// </summary>
    public static class OldCodeHelper {
        #region IList, IList<T>
        /// <summary>
        /// So named because part of it's signature is identical to List<T>.ToArray()
        /// </summary>
        public static T[] ToArray<T>(this IList<T> asIList) {
            // The array is sized to Count before CopyTo, so an empty list gives an empty array
            // rather than null.
            T[] result = new T[asIList.Count];
            asIList.CopyTo(result, 0);
            return result;
        }
        #endregion
        #region HashSet<T>
        /// <summary>
        /// So named because part of it's signature is identical to HashSet<T>.ToArray()
        /// </summary>
        public static T[] ToArray<T>(this HashSet<T> asHashSet) {
            // Element order follows the set's enumeration order, which HashSet does not define, so
            // callers must not rely on it.
            T[] result = new T[asHashSet.Count];
            asHashSet.CopyTo(result,0);
            return result;
        }
        /// <summary>
        /// Looks up a key given as an object.  A key which is not a T is looked up as null.
        /// </summary>
        public static bool Contains<T>(this HashSet<T> HashSet, object Key) where T : class {
            return HashSet.Contains(Key as T);
        }
        #endregion
    }
}
