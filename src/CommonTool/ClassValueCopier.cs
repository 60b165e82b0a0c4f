/*
 * Copies member values between two objects by reflection: public fields and properties of a given
 * type are read from the source and written to same-named members of the destination's runtime
 * type when their types match exactly. Each Copy overload funnels into the four-argument one, and
 * the extension methods wrap it and also list property names.
 */
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace CommonTool
{
    public class ClassValueCopier
    {
        public static int Copy(object destination, object source)
        {
            if (destination == null || source == null)
                return 0;
            return Copy(destination, source, source.GetType());
        }

        public static int Copy(object destination, object source, System.Type type)
        {
            return Copy(destination, source, type, null);
        }

        /// <summary>
        /// Returns how many members were written. Members are read from type, not necessarily the
        /// source's own type, and names in excludeName are skipped for fields and properties alike;
        /// for example, source {int A; string B} into destination {int A; long B} copies A only and
        /// returns 1.
        /// </summary>
        public static int Copy(object destination, object source, System.Type type, IEnumerable<string> excludeName)
        {
            if (destination == null || source == null)
                return 0;
            if (excludeName == null)
                excludeName = new List<string>();

            int count = 0;

            var dstType = destination.GetType();
            foreach (var f in type.GetFields())
            {
                if (excludeName.Contains(f.Name))
                    continue;
                // Any exception while reading or writing one member is swallowed, so that member
                // is left out of the count and the loop goes on.
                try
                {
                    var td = dstType.GetField(f.Name);
                    if (td != null && td.FieldType == f.FieldType)
                    {
                        td.SetValue(destination, f.GetValue(source));
                        count++;
                    }
                }
                catch { }
            }
            foreach (var f in type.GetProperties())
            {
                if (excludeName.Contains(f.Name))
                    continue;
                try
                {
                    var td = dstType.GetProperty(f.Name);
                    // A property needs a getter on the source and a setter on the destination; an
                    // indexer fails in GetValue and falls into the catch.
                    if (td != null && td.PropertyType == f.PropertyType && td.CanWrite && f.CanRead)
                    {
                        td.SetValue(destination, f.GetValue(source, null), null);
                        count++;
                    }
                }
                catch { }
            }
            return count;
        }


    }

    public static class ClassValueCopierExtension
    {
        public static List<string> GetPropertyNames(this object source)
        {
            if (source == null)
                return new List<string>();
            return source.GetType().GetPropertyNames();
        }
        public static List<string> GetPropertyNames(this System.Type source)
        {
            return source.GetPropertyNames(true);
        }
        public static List<string> GetPropertyNames(this System.Type source, bool declarationOrder)
        {
            if (source == null)
                return new List<string>();
            var query = source.GetProperties().AsQueryable();
            if (declarationOrder)
            {
                // With declarationOrder the names are sorted by MetadataToken; otherwise they keep
                // the order GetProperties returns.
                query = query.OrderBy(p => p.MetadataToken);
            }
            return query.Select(o => o.Name).ToList();
        }

        /// <summary>
        /// CopyValueFrom and CopyValueTo reach the same Copy call, reading members of the source's
        /// runtime type; they differ only in which object is the receiver.
        /// </summary>
        public static int CopyValueFrom(this object destination, object source)
        {
            return destination.CopyValueFrom(source, null);
        }
        public static int CopyValueFrom(this object destination, object source, IEnumerable<string> excludeName)
        {
            if (destination == null || source == null)
                return 0;
            return ClassValueCopier.Copy(destination, source, source.GetType(), excludeName);
        }

        public static int CopyValueTo(this object source, object destination)
        {
            return source.CopyValueTo(destination, null);
        }
        public static int CopyValueTo(this object source, object destination, IEnumerable<string> excludeName)
        {
            if (destination == null || source == null)
                return 0;
            return ClassValueCopier.Copy(destination, source, source.GetType(), excludeName);
        }
    }
}
