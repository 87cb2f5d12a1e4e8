using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace QuasaRo.Common.Lib.Reflection
{
    /// <summary>
    /// Class that encapsulates some common Type related tasks:
    /// - Finding Types
    /// - Attribute and Nullable type handling
    /// - Stack trace inspection
    /// - Reflection Utility methods
    /// </summary>
    public static class ReflectionUtil
    {
        /// <summary>
        /// Maps each interface derived from baseInterface to the concrete classes that implement
        /// it. baseInterface itself is never a key, and a class that implements several derived
        /// interfaces is listed under each of them.
        /// </summary>
        public static Dictionary<Type, List<Type>> FindAllConcreteImplementations(Assembly assembly, Type baseInterface, params Type[] interfaceTypesToIgnore)
        {
            var allImplementations = new Dictionary<Type, List<Type>>();

            // Abstract types and interfaces are excluded, so every listed type is instantiable in
            // principle. assembly.GetTypes() throws if any type fails to load; it does not use the
            // tolerant GetTypes helper.
            foreach (Type requestType in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract).Where(baseInterface.IsAssignableFrom))
                foreach (var handlerInterface in requestType.FindInterfaces((type, criteria) => baseInterface.IsAssignableFrom(type), null).Where(i => i != baseInterface))
                    if (interfaceTypesToIgnore == null || !interfaceTypesToIgnore.Contains(handlerInterface))
                    {
                        List<Type> handlerList;
                        // The first implementation creates the list for that key, and later ones
                        // append to it.
                        if (allImplementations.ContainsKey(handlerInterface))
                        {
                            handlerList = allImplementations[handlerInterface];
                        }
                        else
                        {
                            handlerList = new List<Type>();
                            allImplementations.Add(handlerInterface, handlerList);
                        }
                        handlerList.Add(requestType);
                    }
            return allImplementations;
        }

        /// <summary>
        /// Lazy sequence of concrete classes assignable to T, excluding T itself. Enumeration
        /// happens only when the caller iterates.
        /// </summary>
        public static IEnumerable<Type> FindAllConcreteImplementations<T>(Assembly assembly)
        {
            var baseType = typeof(T);

            foreach (Type requestType in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t != baseType).Where(baseType.IsAssignableFrom))
            {
                yield return requestType;
            }
        }

        #region Object Instantiation and Reflection

        /// <summary>
        /// Invokes a method and returns its result
        /// </summary>
        /// <param name="name">Name of the method</param>
        /// <param name="instance">Instance to make the call on</param>
        /// <param name="parameters">Parameter array</param>
        /// <returns>Object</returns>        
        public static object InvokeMethod(System.Type type, string name, object instance, params object[] parameters)
        {
            return InvokeMember(type, name, instance, BindingFlags.InvokeMethod | BindingFlags.Instance, parameters);
        }

        /// <summary>
        /// Gets a property value
        /// </summary>
        /// <param name="name"></param>
        /// <param name="instance"></param>
        /// <returns></returns>
        public static object GetProperty(System.Type type, string name, object instance)
        {
            return InvokeMember(type, name, instance, BindingFlags.GetProperty | BindingFlags.Instance);
        }

        /// <summary>
        /// Sets a property using reflection
        /// </summary>
        /// <param name="name"></param>
        /// <param name="instance"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static object SetProperty(System.Type type, string name, object instance, object value)
        {
            return InvokeMember(type, name, instance, BindingFlags.SetProperty | BindingFlags.Instance, value);
        }

        /// <summary>
        /// Gets a field value
        /// </summary>
        /// <remarks>
        /// This method also allows you to retrieve data from non-public fields
        /// in classes!
        /// </remarks>
        /// <param name="name"></param>
        /// <param name="instance"></param>
        /// <returns></returns>
        public static object GetField(System.Type type, string name, object instance)
        {
            // Only this wrapper adds FlattenHierarchy, which affects static members found through
            // a base type.
            return InvokeMember(type, name, instance, BindingFlags.GetField | BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Sets a field using Reflection
        /// </summary>
        /// <param name="name"></param>
        /// <param name="instance"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static object SetField(System.Type type, string name, object instance, object value)
        {
            return InvokeMember(type, name, instance, BindingFlags.SetField | BindingFlags.Instance, value);
        }

        public static object InvokeStaticMethod(System.Type type, string name, params object[] parameters)
        {
            return InvokeMember(type, name, null, BindingFlags.InvokeMethod | BindingFlags.Static, parameters);
        }

        /// <summary>
        /// A null instance forces a static lookup. Without this, Type.InvokeMember with the
        /// Instance flag and no target would fail for static members.
        /// </summary>
        public static object InvokeMember(System.Type type, string name, object instance, BindingFlags flags, params object[] parameters)
        {
            if (instance == null)
            {
                flags |= BindingFlags.Static;
                flags &= ~BindingFlags.Instance;
            }

            try
            {
                // Public and NonPublic are always added, so private members are reachable from
                // every wrapper above.
                return type.InvokeMember(name, BindingFlags.Public | BindingFlags.NonPublic | flags, null, instance, parameters);
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps reflection's wrapper so callers see the exception the member itself
                // threw. Rethrowing the inner exception this way loses its original stack trace.
                if (ex.InnerException == null)
                    throw;

                throw ex.InnerException;
            }
        }
        #endregion
        #region Attribute Reflection


        /// <summary>
        /// Gets a custom System.Attribute for a class' property.
        /// </summary>
        /// <remarks>
        /// This method returns null if the attribute doesn't exist.
        /// </remarks>
        /// <param name="memberInfo">MemberInfo object for the property to retrieve (get this from this class using GetProperties or GetProperty)</param>
        /// <param name="attributeType">Type of the attribute</param>
        /// <returns></returns>
        public static Attribute GetAttribute(MemberInfo memberInfo, Type attributeType)
        {
            return GetAttribute(memberInfo, attributeType, false);
        }

        /// <summary>
        /// Gets a custom System.Attribute for a class' property.
        /// </summary>
        /// <remarks>
        /// This method returns null if the attribute doesn't exist.
        /// </remarks>
        /// <param name="memberInfo">MemberInfo object for the property to retrieve (get this from this class using GetProperties or GetProperty)</param>
        /// <param name="attributeType">Type of the attribute</param>
        /// <param name="inherit">Determines whether to retrieve attributes from inherited classes</param>
        /// <returns>instance of an attribute or null</returns>
        public static Attribute GetAttribute(MemberInfo memberInfo, Type attributeType, bool inherit)
        {
            // Returns null when the member has no such attribute. Two or more matches throw rather
            // than picking one.
            Attribute[] atts = GetAttributes(memberInfo, attributeType, inherit);

            if (atts == null || atts.Length < 1)
                return null;

            if (atts.Length > 1)
                throw new MemberReflectionException(memberInfo, "The member has more than one attribute of type: " + attributeType.FullName);

            return atts[0];
        }

        /// <summary>
        /// Gets a custom System.Attribute for a class' property.
        /// </summary>
        /// <remarks>
        /// This method returns null if the attribute doesn't exist.
        /// </remarks>
        /// <param name="memberInfo">MemberInfo object to retrieve the custom attribute for</param>
        /// <returns></returns>
        public static TAttribute GetAttribute<TAttribute>(MemberInfo memberInfo) where TAttribute : Attribute
        {
            return GetAttribute<TAttribute>(memberInfo, false);
        }

        /// <summary>
        /// Gets a custom System.Attribute for a class' property.
        /// </summary>
        /// <remarks>
        /// This method returns null if the attribute doesn't exist.
        /// </remarks>
        /// <param name="memberInfo">MemberInfo object to retrieve the custom attribute for</param>
        /// <param name="inherit">Determines whether to retrieve attributes from inherited classes</param>
        /// <returns>instance of an attribute or null</returns>        
        public static TAttribute GetAttribute<TAttribute>(MemberInfo memberInfo, bool inherit) where TAttribute : Attribute
        {
            var attType = typeof(TAttribute);

            // GetCustomAttributes with a type argument returns an array of that attribute type, so
            // the cast succeeds. The same rule applies as in the non-generic overload: zero
            // matches give null, two or more throw.
            var atts = GetAttributes(memberInfo, attType, inherit) as TAttribute[];

            if (atts == null || atts.Length < 1)
                return null;

            if (atts.Length > 1)
                throw new MemberReflectionException(memberInfo, "The member has more than one attribute of type: " + attType.FullName);

            return atts[0];
        }

        public static Attribute[] GetAttributes(MemberInfo memberInfo)
        {
            return GetAttributes(memberInfo, null, false);
        }

        public static Attribute[] GetAttributes(MemberInfo memberInfo, bool inherit)
        {
            return GetAttributes(memberInfo, null, inherit);
        }

        public static Attribute[] GetAttributes(MemberInfo memberInfo, Type attributeType)
        {
            return GetAttributes(memberInfo, attributeType, false);
        }

        /// <summary>
        /// Returns an array of custom attributes
        /// </summary>
        /// <param name="memberInfo">MemberInfo object</param>
        /// <param name="attributeType">Custom attribute type or null to return all attributes</param>
        /// <param name="inherit">True or False</param>
        /// <returns></returns>
        public static Attribute[] GetAttributes(MemberInfo memberInfo, Type attributeType, bool inherit)
        {
            Attribute[] atts;

            if (attributeType != null)
            {
                // Rejects non-attribute types before the reflection call is made.
                if (!typeof(Attribute).IsAssignableFrom(attributeType))
                    throw new ArgumentException("You can only get attribute types that inherits the System.Attribute class");

                atts = memberInfo.GetCustomAttributes(attributeType, inherit) as Attribute[];
            }
            else
            {
                // With no type filter, every custom attribute on the member is returned.
                atts = memberInfo.GetCustomAttributes(inherit) as Attribute[];
            }

            return atts;
        }

        public static TAttribute[] GetAttributes<TAttribute>(MemberInfo memberInfo, bool inherit) where TAttribute : Attribute
        {
            return memberInfo.GetCustomAttributes(typeof(TAttribute), inherit) as TAttribute[];
        }

        #endregion

        #region Nullable types

        /// <summary>
        /// Returns the underlying value type from a nullable type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static System.Type GetNullableValueType(this Type type)
        {
            if (!IsNullable(type))
                return type;

            return Nullable.GetUnderlyingType(type);
        }

        /// <summary>
        /// Determines if a type is a Nullable value type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool IsNullable(Type type)
        {
            // Only Nullable<T> matches here; reference types and plain value types return false.
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// Returns the underlying value type from a nullable type
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static object ConvertValueFromNullable(object value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // A boxed Nullable<T> is boxed as its underlying T, so GetType never returns a
            // Nullable type. As a result, the branch below is not entered for boxed values.
            Type type = value.GetType();

            if (IsNullable(type))
            {
                type = GetNullableValueType(type);

                value = ((IConvertible)value).ToType(type, null);
            }

            return value;
        }

        #endregion

        #region Stack Utility Methods

        /// <summary>
        /// Return a string of the stack frame for the currently executing
        /// method
        /// </summary>
        /// <returns></returns>
        public static string GetMethodFullName()
        {
            // get the calling method
            return GetMethodFullName(new StackTrace().GetFrame(1).GetMethod());
        }

        /// <summary>
        /// Creates a detailed method name from a method
        /// </summary>
        /// <param name="method"></param>
        /// <returns></returns>
        private static string GetMethodFullName(MethodBase method)
        {
            var parameters = method.GetParameters();
            var sbParameters = new StringBuilder();

            foreach (ParameterInfo param in parameters)
            {
                // Return-value parameters are left out of the signature text.
                if (param.IsRetval)
                    continue;

                if (sbParameters.Length > 0)
                    sbParameters.Append(", ");

                sbParameters.Append(param.ParameterType.Name);
            }


            // Produces text like Namespace.Type.Method(String, Int32). DeclaringType can be null
            // for global methods, which leaves an empty prefix.
            return $"{method.DeclaringType?.FullName}.{method.Name}({sbParameters})";
        }

        /// <summary>
        /// Frame range for dumping. Frame 0 is the innermost frame. The range runs from
        /// InnerFrameIndex exclusive to OuterFrameIndex inclusive.
        /// </summary>
        class StackTraceInfo
        {
            public int InnerFrameIndex { get; set; }
            public int OuterFrameIndex { get; set; }
            public bool Reverse { get; set; }
            public StackFrame[] Frames { get; set; }
            public Func<StackFrame, bool> Filter { get; set; }
        }

        /// <summary>
        /// Returns a StackTrace string
        /// </summary>
        /// <returns></returns>
        public static string DumpStackTrace()
        {
            var frames = new StackTrace().GetFrames();
            if (frames == null || frames.Length == 0)
                return null;

            return DumpStackTrace(new StackTraceInfo
            {
                Frames = frames,
                OuterFrameIndex = frames.Length - 1
            });
        }

        private static string DumpStackTrace(StackTraceInfo info)
        {
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            var sbOutput = new StringBuilder();

            // Forward order walks inner+1 through outer. Reverse walks outer down to inner+1; in
            // that case stop is exclusive, so InnerFrameIndex is itself skipped. Example: with
            // inner=2 and outer=5, forward gives 3,4,5 and reverse gives 5,4,3.
            int start = info.InnerFrameIndex + 1;
            int stop = info.OuterFrameIndex + 1;
            int iter = 1;
            if (info.Reverse)
            {
                start = info.OuterFrameIndex;
                stop = info.InnerFrameIndex;
                iter = -1;
            }

            bool lbFirst = false;
            for (int i = start; i != stop; i += iter)
            {
                var frame = info.Frames[i];
                if (info.Filter != null && !info.Filter(frame))
                    continue;

                MethodBase method = frame.GetMethod();

                // Newlines go between entries only, so the result has no trailing newline.
                if (lbFirst)
                    sbOutput.AppendLine("");

                sbOutput.Append(GetMethodFullName(method) ?? "");
                lbFirst = true;
            }

            return sbOutput.ToString();
        }

        /// <summary>
        /// Returns a stack trace within a namespace
        ///
        /// The trace runs from the outermost method within the namespace down to
        /// the method that called into this class.
        ///
        /// </summary>
        /// <param name="namespacePrefix">Namespaces we want to log</param>
        /// <param name="reverse">if set reverses stack trace so calling method is shown first</param>
        /// <param name="filter">custom filter to add other filtering</param>
        /// <returns></returns>
        public static string DumpStackTrace(string namespacePrefix, bool reverse = false, Func<StackFrame, bool> filter = null)
        {
            var info = CalculateStackTraceInfoFromNamespacePrefix(namespacePrefix);
            if (info == null)
                return null;

            info.Reverse = reverse;
            info.Filter = filter;

            return DumpStackTrace(info);
        }

        /// <summary>
        /// This method retrieves the full method name of the caller from a certain namespace.
        /// This method would typically be called on some basic/base utility method to retrieve
        /// the 'calling method' - ie. the outermost method within the namespace.
        /// </summary>
        /// <param name="namespacePrefix">Full or partial namespace root</param>
        /// <returns></returns>
        public static string GetOriginatingCallerTypeMethodFullName(string namespacePrefix)
        {
            var info = CalculateStackTraceInfoFromNamespacePrefix(namespacePrefix);
            if (info == null)
                return null;

            MethodBase lomMethod = info.Frames[info.OuterFrameIndex].GetMethod();
            var method = GetMethodFullName(lomMethod);

            return method;
        }

        /// <summary>
        /// Calculates the range of stack frames between the innermost frame of this class
        /// and the outermost frame whose type starts with the namespace prefix.
        /// </summary>
        /// <param name="namespacePrefix">Full or partial namespace root</param>
        /// <returns>null if no frames are in the range</returns>
        private static StackTraceInfo CalculateStackTraceInfoFromNamespacePrefix(string namespacePrefix)
        {
            var frames = new StackTrace().GetFrames();
            if (frames == null || frames.Length == 0)
                return null;

            string thisTypeName = typeof(ReflectionUtil).FullName;
            var info = new StackTraceInfo
            {
                Frames = frames,
                OuterFrameIndex = frames.Length - 1,
                InnerFrameIndex = -1
            };

            // Searches from the outermost frame inward, so the match kept is the outermost one in
            // the namespace. A blank prefix keeps the whole stack.
            if (!string.IsNullOrWhiteSpace(namespacePrefix))
            {
                for (int i = frames.Length - 1; i >= 0; i--)
                {
                    string typeName = frames[i].GetMethod().DeclaringType?.FullName;
                    if (typeName != null && typeName.StartsWith(namespacePrefix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        info.OuterFrameIndex = i;
                        break;
                    }
                }
            }

            // Keeps the last matching index, which is the outermost frame of this class below the
            // outer boundary. StartsWith also matches nested types of this class.
            for (int i = 0; i <= info.OuterFrameIndex; i++)
            {
                string typeName = frames[i].GetMethod().DeclaringType?.FullName;
                if (typeName != null && typeName.StartsWith(thisTypeName, StringComparison.InvariantCultureIgnoreCase))
                    info.InnerFrameIndex = i;
            }

            // Equal indexes mean no frames lie between this class and the boundary.
            if (info.InnerFrameIndex == info.OuterFrameIndex)
                return null;

            return info;
        }

        /// <summary>
        /// Returns a caller's type name from right before the specified reflectedType
        /// 
        /// If reflecttedType is not found anywhere in the stack frame this method just
        /// returns the immediate caller.
        /// </summary>
        /// <param name="boundaryType">Type boundary before finding the caller to this type</param>
        /// <returns>Calling method name. Class.Method notation. Null if boundaryType was not found</returns>
        public static string GetCallerTypeMethodFullName(Type boundaryType = null)
        {
            var frame = GetCallerTypeFrame(boundaryType);
            if (frame == null)
                return null;

            return GetMethodFullName(frame.GetMethod());
        }

        /// <summary>
        /// Returns the frame for a caller's type method
        /// 
        /// If reflecttedType is not found anywhere in the stack frame this method
        /// just returns the immediate caller.
        /// </summary>
        /// <param name="boundaryType">Type boundary before finding the caller to this type</param>
        /// <returns></returns>
        private static StackFrame GetCallerTypeFrame(Type boundaryType = null)
        {
            var lot = new StackTrace();
            var lnIndex = GetCallerTypeFrameIndex(lot, boundaryType);

            if (lnIndex < 0)
            {
                // Fallback when no frame lies past the boundary. Frame 0 is GetCallerTypeFrame
                // itself.
                if (boundaryType == null && lot.FrameCount > 0)
                    return lot.GetFrame(0);

                return null;
            }

            return lot.GetFrame(lnIndex);
        }

        ///
        /// <summary>
        /// Returns the call stack index for the caller's type
        /// </summary>
        /// <param name="trace"></param>
        /// <param name="boundaryType"></param>
        /// <returns></returns>
        private static int GetCallerTypeFrameIndex(
            StackTrace trace,
            Type boundaryType = null)
        {
            if (boundaryType == null)
                boundaryType = typeof(ReflectionUtil);

            // At least two frames are needed for a caller to exist past the boundary.
            if (trace.FrameCount < 2)
                return -1;

            const int SkipFrames = 0;

            bool lbFound = false;
            for (int x = SkipFrames; x < trace.FrameCount; x++)
            {
                MethodBase currentMethod = trace.GetFrame(x).GetMethod();
                Type reflectedType = currentMethod.ReflectedType;

                // Returns the first frame after the boundary type's frames whose reflected type
                // differs from it.
                if (lbFound && reflectedType != boundaryType)
                    return x;

                if (reflectedType == boundaryType)
                    lbFound = true;
            }

            return -1;
        }

        /// <summary>
        /// Returns the calleing assemly for the method that asked for it.
        /// 
        /// Useful when writing services that need to find the calling application ie. WCF, RIA Services
        /// </summary>
        /// <returns>null on failure</returns>
        public static Assembly GetCalleeAssembly()
        {
            var lot = new StackTrace();

            if (lot.FrameCount < 2)
                return null;

            // Skips this method's own frame. The first assembly seen is this library's, and the
            // first frame from a different assembly is returned.
            const int SkipFrames = 1;

            Assembly lastAssembly = null;
            for (int x = SkipFrames; x < lot.FrameCount; x++)
            {
                MethodBase currentMethod = lot.GetFrame(x).GetMethod();
                Type reflectedType = currentMethod.ReflectedType;

                // Frames with no reflected type compare as a null assembly, which counts as
                // different.
                if (lastAssembly == null)
                    lastAssembly = reflectedType?.Assembly;
                else if (lastAssembly != reflectedType?.Assembly)
                    return reflectedType?.Assembly;
            }

            return null;
        }

        #endregion


        /// <summary>
        /// Returns all the Types that are derived from this type
        /// </summary>
        /// <returns></returns>
        public static IList<System.Type> GetDerivedTypes(System.Type baseType)
        {
            return GetDerivedTypes(baseType.Assembly, baseType);
        }

        /// <summary>
        /// Returns all the types that are derived from a specific type in the given
        /// assembly
        /// </summary>
        /// <param name="baseType">Base Type</param>
        /// <param name="assembly">Assembly to check in</param>
        /// <returns></returns>
        public static IList<System.Type> GetDerivedTypes(Assembly assembly, Type baseType)
        {
            var types = new List<System.Type>();

            foreach (Type type in GetTypes(assembly))
            {
                // The base type itself is excluded. Interfaces and abstract types that derive from
                // it are included.
                if (baseType == type)
                    continue;

                if (baseType.IsAssignableFrom(type))
                    types.Add(type);
            }

            return types;
        }

        /// <summary>
        /// This function provides a safe Assembly.GetTypes() operation by checking for GetType() failures.
        /// Returns valid types that can be loaded.
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static Type[] GetTypes(Assembly assembly)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // On partial load failure the loaded types are returned. Types that failed appear
                // as null entries in this array.
                return ex.Types;
            }
        }


        /// <summary>
        /// Returns the Default value for any given type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>        
        public static object GetDefaultValue(Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            if (!type.IsValueType)
                return null;

            // Creates the zero-initialised value, for example 0 for int and null for Nullable<T>.
            return Activator.CreateInstance(type);
        }


        /// <summary>
        /// Determines if the type is a value type/struct that is neither primitive nor an enum.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>        
        public static bool IsNonPrimitiveStruct(Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            return type.IsValueType && !type.IsPrimitive && !type.IsEnum;
        }

        public static System.Type GetMemberInfoType(MemberInfo info)
        {
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            if (info is PropertyInfo)
            {
                PropertyInfo pi = info as PropertyInfo;
                return pi.PropertyType;
            }
            else if (info is FieldInfo)
            {
                FieldInfo type = info as FieldInfo;
                return type.FieldType;
            }

            throw new MemberReflectionException(info, "Cannot get MemberInfoType from " + info.Name + "(" + info.MemberType + ")");
        }

        public static PropertyInfo GetPropertyInfo(System.Type type, string name)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            if (name == null)
                throw new ArgumentNullException(nameof(name));

            PropertyInfo[] properties = type.GetProperties();
            var pisFound = new List<PropertyInfo>();

            foreach (PropertyInfo pi in properties)
            {
                if (string.Equals(name, pi.Name))
                    pisFound.Add(pi);
            }

            if (pisFound.Count == 0)
                return null;

            if (pisFound.Count == 1)
                return pisFound[0];

            // Multiple matches occur when a derived class hides a base property with new. Keeps
            // the most derived declaration.
            PropertyInfo piFinal = null;
            foreach (PropertyInfo pi in pisFound)
            {
                if (piFinal == null)
                {
                    piFinal = pi;
                    continue;
                }

                PropertyInfo piTemp = pi;
                if (piFinal.DeclaringType.IsAssignableFrom(piTemp.DeclaringType))
                    piFinal = piTemp;
            }

            return piFinal;
        }


        /// <summary>
        /// Looks up a type by name in all loaded Assemblies
        /// </summary>
        /// <param name="typeName">Name of the type</param>
        /// <param name="baseType">Optional - type that is being looked up. Allows further filtering of the type by allowing you to specify a type it has to match.</param>                
        /// <returns></returns>
        public static IList<System.Type> LookupType(string typeName, Type baseType)
        {
            if (baseType != null)
            {
                // Matches from baseType's own assembly take precedence; other assemblies are
                // searched only when it yields none.
                var types = LookupType(typeName, baseType, baseType.Assembly);
                if (types != null && types.Count > 0)
                    return types;
            }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var list = new List<System.Type>();

            foreach (Assembly assembly in assemblies)
            {
                // That assembly was already searched above.
                if (baseType != null && assembly == baseType.Assembly)
                    continue;

                var types = LookupType(typeName, baseType, assembly);

                if (types != null && types.Count > 0)
                    list.AddRange(types);
            }

            // Returns null rather than an empty list when nothing matches.
            if (list.Count == 0)
                return null;

            return list;
        }

        /// <summary>
        /// Returns all the types in the assembly with the given name
        /// </summary>
        /// <param name="typeName"></param>
        /// <param name="baseType">Optional Type used used to filter types 
        /// found. If specified will filter to only types that are
        /// assignable to this type</param>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static IList<System.Type> LookupType(string typeName, Type baseType, Assembly assembly)
        {
            Type[] types = GetTypes(assembly);

            if (types == null || types.Length < 1)
                return null;

            var foundTypes = new List<System.Type>();

            foreach (Type type in types)
            {
                // Entries can be null after a partial load failure in GetTypes.
                if (type == null)
                    continue;

                // Compares the short name only, ignoring case, so the same name in different
                // namespaces gives several results.
                if (string.Equals(type.Name, typeName, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (baseType == null || baseType.IsAssignableFrom(type))
                    {
                        foundTypes.Add(type);
                    }
                }
            }


            if (foundTypes.Count == 0)
                return null;

            return foundTypes;
        }

        /// <summary>
        /// Follows a path of property names and retrieves the result value from it
        /// via reflection
        /// </summary>
        /// <param name="val"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static object ResolvePath(object val, IEnumerable<string> path)
        {
            foreach (string prop in path)
            {
                // A null anywhere along the path stops the walk and yields null instead of
                // throwing.
                if (val == null)
                    return null;
                val = GetProperty(val.GetType(), prop, val);
            }

            return val;
        }
    }
}
