using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using QuasaRo.Common.Lib.IO;

namespace QuasaRo.Common.Lib.Reflection
{
    [Serializable]
    public class ResourceUtil
    {
        public Type BaseType { get; private set; }

        public ResourceUtil(Type baseType)
        {
            BaseType = baseType;
        }      

        public byte[] GetEmbeddedBinaryData(string resourceName)
        {
            return GetEmbeddedBinaryData(BaseType, resourceName);
        }



        #region STATICS
        


        /// <summary>
        /// Retrieve a binary resource embedded into a Assembly as a Resource and return it as a Byte array.
        ///            
        /// This resource loader will look for a resource based on the full namespace
        /// of the type passed in by default plus the filename.
        /// 
        /// Following the naming convention of:
        /// Namespace.Filename
        /// </summary>
        /// <example>
        /// Filename: template.xslt
        /// Type Namespace: MyCompany.Templates
        /// 
        /// Resource Name:
        /// MyCompany.Templates.template.xslt
        /// </example>
        /// <param name="baseType">An instance of the type used to look up the default assembly and namespace</param>
        /// <param name="resourceName">The filename of the resource to load</param>
        /// <returns>
        /// byte[] (an ApplicationException is thrown if the resource is not found)
        /// </returns>
        public static byte[] GetEmbeddedBinaryData(Type baseType, string resourceName)
        {
            using (var stream = GetManifestResourceStream(baseType, resourceName))
            {
                // A missing resource yields a null stream, which is turned into an exception here.
                if (stream == null)
                    throw new ApplicationException("Unable to open resource stream " + baseType.Namespace + "." + resourceName);

                return stream.ReadAll();
            }
        }


        /// <summary>
        /// Returns a manifest resource stream based on the type basename and the resourcename
        /// </summary>
        /// <param name="baseType"></param>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        public static Stream GetManifestResourceStream(Type baseType, string resourceName)
        {
            if (baseType == null)
                throw new ArgumentNullException(nameof(baseType));

            if (resourceName == null)
                throw new ArgumentNullException(nameof(resourceName));

            // The resource name is resolved as baseType's namespace + "." + resourceName. For
            // example, MyCompany.Templates plus template.xslt gives
            // MyCompany.Templates.template.xslt.
            return baseType.Assembly.GetManifestResourceStream(baseType, resourceName);
        }


        /// <summary>
        /// Return the base resource names from an assembly for a given type.
        /// Checks for the namespace of the type.
        /// As such only resources using the defined type's namespace are returned.
        /// The returned resources is the **rest** after the namespace of the type.
        /// </summary>
        /// <param name="baseType"></param>
        /// <returns></returns>
        public static List<string> GetResourceNames(Type baseType)
        {
            if (baseType == null)
                throw new ArgumentNullException(nameof(baseType));

            if (baseType.Namespace == null)
                throw new ApplicationException("Namespace of type " + baseType.FullName + " is null.");

            // Strips the namespace plus its trailing dot. For namespace "A.B" and resource
            // "A.B.x.txt", this gives "x.txt".
            return baseType.Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(baseType.Namespace))
                .Select(x => x.Substring(baseType.Namespace.Length + 1)).ToList();
        }



        /// <summary>
        /// Retrieves a manifest resource stream from the given assembly.
        ///
        /// Note you need to include your filename in the resource qualifier
        /// ie. "MyNamespace.MyResource.bmp"
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        public static Stream GetManifestResourceStream(Assembly assembly, string resourceName)
        {
            return assembly.GetManifestResourceStream(resourceName);
        }

        public static void SaveEmbeddedFile(Assembly assembly, string resourceName, string filename)
        {
            using (var fout = File.Create(filename))
            {
                using (var resourceStream = GetManifestResourceStream(assembly, resourceName))
                {
                    IOUtil.CopyStream(resourceStream, fout);
                }
            }
        }

        /// <summary>
        /// Retrieves an embedded string resource from an assembly qualified
        /// by a type base name and resource name.
        ///
        /// Resource loader will look for a resource named:
        ///
        /// Baseclass.Namespace + ResourceName
        ///
        /// ie.
        /// ReflectionUtilsTests.UnitTestData.testdata.txt
        /// </summary>
        /// <param name="baseType"></param>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        public static string ReadStringResource(Type baseType, string resourceName)
        {
            // A missing resource passes a null stream to StreamReader, which throws
            // ArgumentNullException.
            using (var reader = new StreamReader(GetManifestResourceStream(baseType, resourceName)))
            {
                return reader.ReadToEnd();
            }
        }
        #endregion
    }
}
