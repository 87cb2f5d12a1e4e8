/*
 * Describes one serializable member by name and type, and reads or writes its value on a given
 * object.
 */
using System;

namespace QuasaRo.Common.Lib.Xml.Serialization
{
    public interface IXmlSerializerMemberInfo
    {
        string Name { get; }

        Type Type { get; }

        object GetValue(object obj);

        void SetValue(object obj, object value);
    }
}
