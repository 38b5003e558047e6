/*
 * Persists a versioned list of display pages, each pairing a page type with register definitions,
 * as indented XML through DataContractSerializer. Save and both Load overloads build the
 * serializer with identical arguments and the same custom resolver, so a file written by Save can
 * be read back. Changing one of them without the others breaks that round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

using ModbusCommander;

namespace ModbusCommanderWattsOn2Plugin
{
	/// <summary>
	/// An empty namespace keeps the serialized elements free of any XML namespace.
	/// </summary>
	[DataContract(Namespace = "")]
	class DisplayConfigurationFile
	{
		[DataMember]
		public uint Version { get; set; }

		[DataMember]
		public IList<DisplayPageEntry> Pages { get; set; }

		/// <summary>
		/// Lets the serializer handle derived types that are not declared as known types by writing
		/// the CLR type name and its assembly name into the XML.
		/// </summary>
		public class AllowAllContractResolver : DataContractResolver
		{
			public override bool TryResolveType(Type dataContractType, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
			{
				// Known types keep their normal contract names; only unknown types fall through to
				// the name-based encoding below.
				if (knownTypeResolver.TryResolveType(dataContractType, declaredType, null, out typeName, out typeNamespace))
					return true;
				var dictionary = new XmlDictionary();
				// ResolveName later joins this pair as "FullName, AssemblyName", which forms an
				// assembly-qualified name for Type.GetType.
				typeName          = dictionary.Add(dataContractType.FullName);
				typeNamespace     = dictionary.Add(dataContractType.Assembly.FullName);
				return true;
			}

			public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
			{
				Type known = knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
				if (known != null)
					return known;

				Type type = Type.GetType(typeName + ", " + typeNamespace);
				// Null rejects the type when its name does not load or the type cannot be assigned
				// to the declared member type.
				if (type == null || declaredType == null || !declaredType.IsAssignableFrom(type))
					return null;

				// Any type can be assigned to object, so for such members only types from
				// RegisterDefinition's assembly or from this plugin's assembly are accepted.
				if (declaredType == typeof(object)
					&& type.Assembly != typeof(RegisterDefinition).Assembly
					&& type.Assembly != typeof(DisplayConfigurationFile).Assembly)
					return null;

				return type;
			}
		}

		[DataContract(Namespace = "")]
		public struct DisplayPageEntry
		{
			[DataMember]
			public PageType PageType;

			[DataMember]
			public RegisterDefinition[] Registers;
		}

		public static void Save(string filename, DisplayConfigurationFile file)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;

			using (XmlWriter stream = XmlWriter.Create(filename, settings))
			{
				// The arguments are: no extra known types, an item limit of int.MaxValue,
				// extension data kept, object references not preserved, no surrogate, and the
				// resolver above.
				DataContractSerializer dcs = new DataContractSerializer(typeof(DisplayConfigurationFile), null, int.MaxValue, false, false, null, new AllowAllContractResolver());
				dcs.WriteObject(stream, file);
			}
		}

		public static DisplayConfigurationFile Load(string filename)
		{
			DataContractSerializer dcs = new DataContractSerializer(typeof(DisplayConfigurationFile), null, int.MaxValue, false, false, null, new AllowAllContractResolver());
			// FileMode.Open requires the file to exist already.
			using (FileStream stream = new FileStream(filename, FileMode.Open))
				return (DisplayConfigurationFile)dcs.ReadObject(stream);
		}

		public static DisplayConfigurationFile Load(Stream stream)
		{
			DataContractSerializer dcs = new DataContractSerializer(typeof(DisplayConfigurationFile), null, int.MaxValue, false, false, null, new AllowAllContractResolver());
			return (DisplayConfigurationFile)dcs.ReadObject(stream);		}
	}
}
