/*
 * Checks Kubernetes service and ingress models, writes typed YAML through custom converters,
 * registers a YAML template handler for the "Kubernetes" provider, and models object metadata and
 * secrets. The ServiceAndIngressChecks methods each walk object, spec and collection with null
 * guards. Most of them treat a missing link as passing, so only entries that are present get
 * judged; the ingress-level checks hand each rule to a per-rule helper. Each of the four
 * converters writes output and returns null from ReadYaml without reading. ObjectMeta and Secret
 * pass their backing fields through YamlPropertyExtensions helpers on every get, so validity
 * checks, HasValues and the serializer all see the processed values rather than the values that
 * were set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FluentValidation;
using FluentValidation.Results;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Extensibility.Actions;
using Octopus.Extensibility.Actions.ActionHandlers;
using Octopus.Extensibility.Actions.ActionHandlers.Validation;
using Octopus.Extensibility.Actions.CloudTemplates;
using Octopus.Extensibility.Actions.Variables;
using Octopus.Kubernetes.Resources;
using Octopus.Kubernetes.Resources.DockerConfig;
using Octopus.Kubernetes.Resources.Ingress;
using Octopus.Kubernetes.Resources.Service;
using Octopus.Kubernetes.TypeConverters;
using Octopus.Server.Extensibility.HostServices.Infrastructure;
using Octopus.Server.Extensibility.Metadata;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes
{
	internal partial class KubernetesValidation : IDeploymentActionValidator
	{
		private sealed partial class ServiceAndIngressChecks
		{
			/// <summary>
			/// A null service, spec or port list stores null, and the final test turns null into
			/// true. Otherwise the result is true only if every port's TargetPortValid holds. An
			/// empty port list also gives true, because All on an empty sequence is true.
			/// </summary>
			internal bool AllServicePortsHaveValidTargetPort(Octopus.Kubernetes.Resources.Service.Service service)
			{
				// Null here means "nothing to check", as distinct from a real false produced by
				// All.
				bool? allValid;
				if (service == null)
				{
					allValid = null;
				}
				else
				{
					Octopus.Kubernetes.Resources.Service.ServiceSpec spec = service.Spec;
					if (spec == null)
					{
						allValid = null;
					}
					else
					{
						IEnumerable<Octopus.Kubernetes.Resources.Service.ServicePort> ports = spec.Ports;
						if (ports == null)
						{
							allValid = null;
						}
						else
						{
							allValid = ports.All(p => p.TargetPortValid);
						}
					}
				}
				if (!allValid.HasValue)
				{
					return true;
				}
				return allValid.GetValueOrDefault();
			}

			/// <summary>
			/// Reads the property directly, so the caller must pass a non-null port.
			/// </summary>
			internal bool IsTargetPortValid(Octopus.Kubernetes.Resources.Service.ServicePort port)
			{
				return port.TargetPortValid;
			}

			/// <summary>
			/// Uses the same null walk from ingress through spec to rules, then gives each rule to
			/// AllRulePathsValid. A null rule, or a rule without Http, therefore passes.
			/// </summary>
			internal bool AllIngressPathsValid(Octopus.Kubernetes.Resources.Ingress.Ingress ingress)
			{
				bool? allValid;
				if (ingress == null)
				{
					allValid = null;
				}
				else
				{
					IngressSpec spec = ingress.Spec;
					if (spec == null)
					{
						allValid = null;
					}
					else
					{
						IEnumerable<IngressRule> rules = spec.Rules;
						if (rules == null)
						{
							allValid = null;
						}
						else
						{
							allValid = rules.All(AllRulePathsValid);
						}
					}
				}
				if (!allValid.HasValue)
				{
					return true;
				}
				return allValid.GetValueOrDefault();
			}

			/// <summary>
			/// A missing rule, Http or Paths gives true. Otherwise each path's PathValid must hold.
			/// For example, paths whose PathValid values are true and false make All stop at the
			/// second path and return false.
			/// </summary>
			internal bool AllRulePathsValid(IngressRule rule)
			{
				bool? allValid;
				if (rule == null)
				{
					allValid = null;
				}
				else
				{
					HTTPIngressRuleValue http = rule.Http;
					if (http == null)
					{
						allValid = null;
					}
					else
					{
						IEnumerable<HTTPIngressPath> paths = http.Paths;
						if (paths == null)
						{
							allValid = null;
						}
						else
						{
							allValid = paths.All(p => p.PathValid);
						}
					}
				}
				if (!allValid.HasValue)
				{
					return true;
				}
				return allValid.GetValueOrDefault();
			}

			internal bool IsPathValid(HTTPIngressPath path)
			{
				return path.PathValid;
			}

			/// <summary>
			/// Walks ingress, spec and rules, and passes each rule to AllRuleServicePortsValid. Any
			/// missing link on the way gives true.
			/// </summary>
			internal bool AllIngressServicePortsValid(Octopus.Kubernetes.Resources.Ingress.Ingress ingress)
			{
				bool? allValid;
				if (ingress == null)
				{
					allValid = null;
				}
				else
				{
					IngressSpec spec = ingress.Spec;
					if (spec == null)
					{
						allValid = null;
					}
					else
					{
						IEnumerable<IngressRule> rules = spec.Rules;
						if (rules == null)
						{
							allValid = null;
						}
						else
						{
							allValid = rules.All(AllRuleServicePortsValid);
						}
					}
				}
				if (!allValid.HasValue)
				{
					return true;
				}
				return allValid.GetValueOrDefault();
			}

			/// <summary>
			/// Missing rule, Http or Paths still pass. Within a present path list, though, the ==
			/// true comparison turns the null from a missing backend into false.
			/// </summary>
			internal bool AllRuleServicePortsValid(IngressRule rule)
			{
				bool? allValid;
				if (rule == null)
				{
					allValid = null;
				}
				else
				{
					HTTPIngressRuleValue http = rule.Http;
					if (http == null)
					{
						allValid = null;
					}
					else
					{
						IEnumerable<HTTPIngressPath> paths = http.Paths;
						if (paths == null)
						{
							allValid = null;
						}
						else
						{
							// A path with neither a service port nor a service name has no backend,
							// and so no valid port.
							allValid = paths.All(p => p.Backend?.ServicePortValid == true);
						}
					}
				}
				if (!allValid.HasValue)
				{
					return true;
				}
				return allValid.GetValueOrDefault();
			}

			/// <summary>
			/// Reads Backend without a null check, so the path must have a backend set.
			/// </summary>
			internal bool IsServicePortValid(HTTPIngressPath path)
			{
				return path.Backend.ServicePortValid;
			}

			/// <summary>
			/// Same walk as the service-port check, with each rule delegated to
			/// AllRuleServiceNamesValid.
			/// </summary>
			internal bool AllIngressServiceNamesValid(Octopus.Kubernetes.Resources.Ingress.Ingress ingress)
			{
				bool? allValid;
				if (ingress == null)
				{
					allValid = null;
				}
				else
				{
					IngressSpec spec = ingress.Spec;
					if (spec == null)
					{
						allValid = null;
					}
					else
					{
						IEnumerable<IngressRule> rules = spec.Rules;
						if (rules == null)
						{
							allValid = null;
						}
						else
						{
							allValid = rules.All(AllRuleServiceNamesValid);
						}
					}
				}
				if (!allValid.HasValue)
				{
					return true;
				}
				return allValid.GetValueOrDefault();
			}

			/// <summary>
			/// Mirrors AllRuleServicePortsValid: missing links pass, and a present path with no
			/// backend fails because null == true is false.
			/// </summary>
			internal bool AllRuleServiceNamesValid(IngressRule rule)
			{
				bool? allValid;
				if (rule == null)
				{
					allValid = null;
				}
				else
				{
					HTTPIngressRuleValue http = rule.Http;
					if (http == null)
					{
						allValid = null;
					}
					else
					{
						IEnumerable<HTTPIngressPath> paths = http.Paths;
						if (paths == null)
						{
							allValid = null;
						}
						else
						{
							allValid = paths.All(p => p.Backend?.ServiceNameValid == true);
						}
					}
				}
				if (!allValid.HasValue)
				{
					return true;
				}
				return allValid.GetValueOrDefault();
			}

			/// <summary>
			/// Like IsServicePortValid, this expects a path whose Backend is non-null.
			/// </summary>
			internal bool IsServiceNameValid(HTTPIngressPath path)
			{
				return path.Backend.ServiceNameValid;
			}

			/// <summary>
			/// The per-rule test is written inline here rather than in a helper. It uses the same
			/// rule as IsHostValid: a null rule counts as valid.
			/// </summary>
			internal bool AllIngressHostsValid(Octopus.Kubernetes.Resources.Ingress.Ingress ingress)
			{
				bool? allValid;
				if (ingress == null)
				{
					allValid = null;
				}
				else
				{
					IngressSpec spec = ingress.Spec;
					if (spec == null)
					{
						allValid = null;
					}
					else
					{
						IEnumerable<IngressRule> rules = spec.Rules;
						if (rules == null)
						{
							allValid = null;
						}
						else
						{
							// For a null rule, r?.HostValid is null and ?? true lets it pass. Only
							// present rules with a bad host fail.
							allValid = rules.All(r => r?.HostValid ?? true);
						}
					}
				}
				if (!allValid.HasValue)
				{
					return true;
				}
				return allValid.GetValueOrDefault();
			}

			internal bool IsHostValid(IngressRule rule)
			{
				return rule?.HostValid ?? true;
			}

			/// <summary>
			/// Uses the opposite default: any missing link leaves count null, which becomes 0 and
			/// so false. The ingress must have at least one rule. For example, a spec whose Rules
			/// is an empty list gives Count 0 and returns false.
			/// </summary>
			internal bool HasIngressRules(Octopus.Kubernetes.Resources.Ingress.Ingress ingress)
			{
				int? count;
				if (ingress == null)
				{
					count = null;
				}
				else
				{
					IngressSpec spec = ingress.Spec;
					if (spec == null)
					{
						count = null;
					}
					else
					{
						IEnumerable<IngressRule> rules = spec.Rules;
						if (rules == null)
						{
							count = null;
						}
						else
						{
							// Count() enumerates the whole sequence just to compare it with zero.
							count = rules.Count();
						}
					}
				}
				return (count ?? 0) != 0;
			}

			/// <summary>
			/// A missing ingress, spec or rule list passes. Each present rule, however, must
			/// satisfy RuleHasPaths, so a null rule inside the list fails.
			/// </summary>
			internal bool AllIngressRulesHavePaths(Octopus.Kubernetes.Resources.Ingress.Ingress ingress)
			{
				bool? allValid;
				if (ingress == null)
				{
					allValid = null;
				}
				else
				{
					IngressSpec spec = ingress.Spec;
					if (spec == null)
					{
						allValid = null;
					}
					else
					{
						IEnumerable<IngressRule> rules = spec.Rules;
						if (rules == null)
						{
							allValid = null;
						}
						else
						{
							allValid = rules.All(RuleHasPaths);
						}
					}
				}
				if (!allValid.HasValue)
				{
					return true;
				}
				return allValid.GetValueOrDefault();
			}

			/// <summary>
			/// A missing rule, Http or Paths counts as zero paths and returns false. At least one
			/// path is required.
			/// </summary>
			internal bool RuleHasPaths(IngressRule rule)
			{
				int? count;
				if (rule == null)
				{
					count = null;
				}
				else
				{
					HTTPIngressRuleValue http = rule.Http;
					if (http == null)
					{
						count = null;
					}
					else
					{
						IEnumerable<HTTPIngressPath> paths = http.Paths;
						if (paths == null)
						{
							count = null;
						}
						else
						{
							count = paths.Count();
						}
					}
				}
				return (count ?? 0) != 0;
			}
		}
	}
}

namespace Octopus.Kubernetes.TypeConverters
{
	/// <summary>
	/// Holds integer values as strings. The constructor accepts null and produces an empty list.
	/// </summary>
	public class IntegerList : List<string>
	{
		public IntegerList()
		{
		}

		public IntegerList(IEnumerable<string> collection) : base(collection ?? Enumerable.Empty<string>())
		{
		}
	}
	/// <summary>
	/// Writes an IntegerList as a one-line flow sequence in which each item is a plain scalar with
	/// an explicit !!int tag. For example, items "80" and "443" are written in brackets as
	/// integers, whatever their text.
	/// </summary>
	internal class IntegerListConverter : IYamlTypeConverter
	{
		public bool Accepts(Type type)
		{
			return typeof(IntegerList) == type;
		}

		/// <summary>
		/// Returns null without consuming any parser events.
		/// </summary>
		public object ReadYaml(IParser parser, Type type)
		{
			return null;
		}

		public void WriteYaml(IEmitter emitter, object value, Type type)
		{
			emitter.Emit(new SequenceStart(null, null, false, SequenceStyle.Flow));
			((IntegerList)value).ForEach(delegate(string number)
			{
				// Both implicit flags are false, so the emitter keeps the !!int tag in the output.
				emitter.Emit(new Scalar(null, "!!int", number, ScalarStyle.Plain, false, false));
			});
			emitter.Emit(new SequenceEnd());
		}
	}
	/// <summary>
	/// Accepts the string type itself, so once registered it takes over every string the serializer
	/// writes.
	/// </summary>
	internal class QuoteAllStringsTypeConverter : IYamlTypeConverter
	{
		public bool Accepts(Type type)
		{
			return typeof(string) == type;
		}

		public object ReadYaml(IParser parser, Type type)
		{
			return null;
		}

		public void WriteYaml(IEmitter emitter, object value, Type type)
		{
			// The text comes from value.ToString() and is double-quoted with no tag. For example,
			// a string "true" is written as "true" in quotes and stays a string rather than
			// becoming a boolean.
			emitter.Emit(new Scalar(null, null, value.ToString(), ScalarStyle.DoubleQuoted, true, true));
		}
	}
	/// <summary>
	/// Gives a type only when the target is object and the node is a plain, untagged scalar. Quoted
	/// or tagged scalars are left alone. The checks run in order bool, int, float. Order matters
	/// because the float pattern also matches whole numbers. For example, 42 becomes int, 4.2 and
	/// 1e3 become float, True matches nothing because matching is case-sensitive, and 007 matches
	/// nothing because of the leading zero.
	/// </summary>
	public class ScalarNodeTypeResolver : INodeTypeResolver
	{
		bool INodeTypeResolver.Resolve(NodeEvent nodeEvent, ref Type currentType)
		{
			if (currentType == typeof(object))
			{
				Scalar scalar = nodeEvent as Scalar;
				if (scalar != null)
				{
					// IgnorePatternWhitespace drops the spaces inside these patterns, so the int
					// pattern reads as ^-?(0|[1-9][0-9]*)$.
					if (scalar.Style == ScalarStyle.Plain && nodeEvent.Tag.IsEmpty && Regex.IsMatch(scalar.Value, "^(true|false)$", RegexOptions.IgnorePatternWhitespace))
					{
						currentType = typeof(bool);
						return true;
					}
					if (scalar.Style == ScalarStyle.Plain && nodeEvent.Tag.IsEmpty && Regex.IsMatch(scalar.Value, "^-? ( 0 | [1-9] [0-9]* )$", RegexOptions.IgnorePatternWhitespace))
					{
						currentType = typeof(int);
						return true;
					}
					if (scalar.Style == ScalarStyle.Plain && nodeEvent.Tag.IsEmpty && Regex.IsMatch(scalar.Value, "^-? ( 0 | [1-9] [0-9]* ) ( \\. [0-9]* )? ( [eE] [-+]? [0-9]+ )?$", RegexOptions.IgnorePatternWhitespace))
					{
						currentType = typeof(float);
						return true;
					}
				}
			}
			// Returning false leaves currentType unchanged.
			return false;
		}
	}
	public class StringDictionary : Dictionary<string, string>
	{
		public StringDictionary()
		{
		}

		/// <summary>
		/// Copies the entries of source. A null source leaves the dictionary empty.
		/// </summary>
		public StringDictionary(IDictionary<string, string> source)
		{
			if (source != null)
			{
				source.ForEach(delegate(KeyValuePair<string, string> s)
				{
					Add(s.Key, s.Value);
				});
			}
		}
	}
	/// <summary>
	/// Handles StringDictionary: keys are emitted with default style and every value
	/// double-quoted, so "true" or "80" stay strings in the output.
	/// </summary>
	internal class StringDictionaryConverter : IYamlTypeConverter
	{
		public bool Accepts(Type type)
		{
			return typeof(StringDictionary) == type;
		}

		public object ReadYaml(IParser parser, Type type)
		{
			return null;
		}

		public void WriteYaml(IEmitter emitter, object value, Type type)
		{
			// A serializer that keeps nulls hands a missing dictionary here; it is written as an
			// empty value, the way the serializer writes its other nulls.
			if (value == null)
			{
				emitter.Emit(new Scalar(null, "tag:yaml.org,2002:null", "", ScalarStyle.Plain, true, false));
				return;
			}
			emitter.Emit(new MappingStart(null, null, false, MappingStyle.Block));
			((StringDictionary)value).ForEach(delegate(KeyValuePair<string, string> pair)
			{
				// Keys use the emitter's default scalar style; only the values are forced into
				// double quotes.
				emitter.Emit(new Scalar(null, pair.Key));
				emitter.Emit(new Scalar(null, null, pair.Value, ScalarStyle.DoubleQuoted, true, true));
			});
			emitter.Emit(new MappingEnd());
		}
	}
	/// <summary>
	/// A string list whose constructor turns a null collection into an empty list.
	/// </summary>
	public class StringList : List<string>
	{
		public StringList()
		{
		}

		public StringList(IEnumerable<string> collection) : base(collection ?? Enumerable.Empty<string>())
		{
		}
	}
	/// <summary>
	/// Writes a StringList as a block sequence with each item double-quoted and untagged, so an
	/// item like 1.0 stays a string.
	/// </summary>
	internal class StringListConverter : IYamlTypeConverter
	{
		public bool Accepts(Type type)
		{
			return typeof(StringList) == type;
		}

		public object ReadYaml(IParser parser, Type type)
		{
			return null;
		}

		public void WriteYaml(IEmitter emitter, object value, Type type)
		{
			emitter.Emit(new SequenceStart(null, null, false, SequenceStyle.Block));
			((StringList)value).ForEach(delegate(string item)
			{
				emitter.Emit(new Scalar(null, null, item, ScalarStyle.DoubleQuoted, true, true));
			});
			emitter.Emit(new SequenceEnd());
		}
	}
}

namespace Octopus.Kubernetes.TemplateHandlers
{
	/// <summary>
	/// Serves templates for the "Kubernetes" provider in YAML format. ParseTypes and ParseModel
	/// return empty metadata and an empty dictionary without reading the template.
	/// </summary>
	internal class KubernetesTemplateHandler : CloudTemplateHandlerBase
	{
		public override string[] ValidProviderIdentifiers
		{
			get
			{
				return new string[1]
				{
					"Kubernetes"
				};
			}
		}

		public override string SupportedTemplateFormat => TemplateFormat.Yaml;

		public KubernetesTemplateHandler()
			: base(new TemplateFormatIdentifier())
		{
		}

		public override Octopus.Server.Extensibility.Metadata.Metadata ParseTypes(string template)
		{
			return new Octopus.Server.Extensibility.Metadata.Metadata();
		}

		public override object ParseModel(string template)
		{
			return new Dictionary<string, object>();
		}
	}
}

namespace Octopus.Kubernetes.Resources
{
	public class KeyValueOption
	{
		public string Key
		{
			get;
			set;
		}

		public string Value
		{
			get;
			set;
		}

		public string Option
		{
			get;
			set;
		}

		public string Option2
		{
			get;
			set;
		}
	}
	public class ObjectMeta : IHasValue
	{
		private string name;

		private IDictionary<string, string> labels;

		private Octopus.Kubernetes.TypeConverters.StringDictionary annotations;

		/// <summary>
		/// The getter passes the stored name through GetTrimmedOrNullField on every read. NameValid
		/// and HasValues see that processed value.
		/// </summary>
		public string Name
		{
			get
			{
				return YamlPropertyExtensions.GetTrimmedOrNullField(name);
			}
			set
			{
				name = value;
			}
		}

		/// <summary>
		/// YamlIgnore keeps this computed flag out of the serialized YAML, as it does for the other
		/// Valid properties.
		/// </summary>
		[YamlIgnore]
		public bool NameValid => YamlPropertyExtensions.IsVariableOrRegex(Name, ResourceValidation.DeploymentNameRegex);

		public IDictionary<string, string> Labels
		{
			get
			{
				return YamlPropertyExtensions.TrimDictionaryKeys<string>(YamlPropertyExtensions.NullDictionaryWithWhitespace(labels));
			}
			set
			{
				labels = value;
			}
		}

		[YamlIgnore]
		public bool LabelsValid
		{
			get
			{
				IDictionary<string, string> labels = Labels;
				if (labels == null)
				{
					return true;
				}
				// A missing label dictionary passes. Otherwise each key must pass
				// IsVariableOrRegex against LabelKeyRegex, and each value must pass
				// IsVariableOrLessThanLength with MaxValueLength, which is 63.
				return Enumerable.All(labels, (KeyValuePair<string, string> l) => YamlPropertyExtensions.IsVariableOrRegex(l.Key, ResourceValidation.LabelKeyRegex) && YamlPropertyExtensions.IsVariableOrLessThanLength(l.Value, ResourceValidation.MaxValueLength));
			}
		}

		public Octopus.Kubernetes.TypeConverters.StringDictionary Annotations
		{
			get
			{
				// Builds a new StringDictionary on every read, so edits to the returned object do
				// not reach the backing field. The result then goes through NullEmptyDictionary.
				return YamlPropertyExtensions.NullEmptyDictionary(new Octopus.Kubernetes.TypeConverters.StringDictionary(YamlPropertyExtensions.TrimDictionaryKeys<string>(YamlPropertyExtensions.NullDictionaryWithWhitespace(annotations))));
			}
			set
			{
				annotations = value;
			}
		}

		[YamlIgnore]
		public bool AnnotationsValid
		{
			get
			{
				Octopus.Kubernetes.TypeConverters.StringDictionary annotations = Annotations;
				if (annotations == null)
				{
					return true;
				}
				return Enumerable.All(annotations, delegate(KeyValuePair<string, string> a)
				{
					// Splits each annotation key on '/' and checks every segment against
					// LabelKeyRegex. For example, example.com/name splits into two segments that
					// both match. A key ending in a slash, such as a/, produces an empty segment
					// that fails.
					return Enumerable.All(a.Key.Split(new char[1]
					{
						'/'
					}), (string k) => YamlPropertyExtensions.IsVariableOrRegex(k, ResourceValidation.LabelKeyRegex));
				});
			}
		}

		/// <summary>
		/// Labels do not count here: only Name or Annotations make the metadata count as having
		/// values.
		/// </summary>
		public bool HasValues()
		{
			return Name != null || Annotations != null;
		}
	}
	public static class ResourceValidation
	{
		/// <summary>
		/// Used as the length limit for label values.
		/// </summary>
		public const int MaxValueLength = 63;

		/// <summary>
		/// Requires a leading "*." followed by a lowercase dotted host. For example, *.example.com
		/// matches, while a bare * or *.Example.com does not.
		/// </summary>
		public static readonly Regex HostRegexWildCard = new Regex("^\\*\\.[a-z0-9]([-a-z0-9]*[a-z0-9])?(\\.[a-z0-9]([-a-z0-9]*[a-z0-9])?)*$");
		public static readonly Regex HostRegex = new Regex("^[a-z0-9]([-a-z0-9]*[a-z0-9])?(\\.[a-z0-9]([-a-z0-9]*[a-z0-9])?)*$");
		public static readonly Regex NameRegex = new Regex("^[a-z0-9]([-a-z0-9]*[a-z0-9])?$");
		/// <summary>
		/// A numeric part followed by optional suffix letters and digits. For example, 500m and 1Gi
		/// both match.
		/// </summary>
		public static readonly Regex QuantityRegex = new Regex("^([+-]?[0-9.]+)([eEinumkKMGTP]*[-+]?[0-9]*)$");

		/// <summary>
		/// The key must start and end with an alphanumeric character, with -, _ and . allowed in
		/// between. The optional group lets a single character such as a match.
		/// </summary>
		public static readonly Regex LabelKeyRegex = new Regex("^([A-Za-z0-9][-A-Za-z0-9_.]*)?[A-Za-z0-9]$");

		public static readonly Regex DeploymentNameRegex = new Regex("^[a-z0-9]([-a-z0-9]*[a-z0-9])?(\\.[a-z0-9]([-a-z0-9]*[a-z0-9])?)*$");

		public const string ExistsOperator = "Exists";
		public const string InOperator = "In";
		public const string DoesNotExistOperator = "DoesNotExist";
		public const string NotInOperator = "NotIn";
		public const string GreaterThanOperator = "Gt";
		public const string LessThanOperator = "Lt";
	}
	public class Secret : IHasValue
	{
		private IDictionary<string, string> data;

		private string type;

		/// <summary>
		/// Fixed apiVersion and kind for every secret built here.
		/// </summary>
		public string ApiVersion => "v1";

		public string Kind => "Secret";

		public IDictionary<string, string> Data
		{
			get
			{
				// The stored data goes through NullDictionaryWithWhitespace on every read.
				// HasValues checks that processed value.
				return YamlPropertyExtensions.NullDictionaryWithWhitespace(data);
			}
			set
			{
				data = value;
			}
		}

		public ObjectMeta Metadata
		{
			get;
			set;
		}

		public string Type
		{
			get
			{
				return YamlPropertyExtensions.GetTrimmedField(type);
			}
			set
			{
				type = value;
			}
		}

		/// <summary>
		/// The delegate given to Map returns null unless the secret has a trimmed name and at least
		/// one data entry. For example, an empty data dictionary yields null rather than a secret.
		/// </summary>
		public static Secret BuildGenericSecret(string secretName, IDictionary<string, string> data, IDictionary<string, string> labels = null)
		{
			return new Secret
			{
				Metadata = new ObjectMeta
				{
					Name = secretName,
					Labels = labels
				},
				Data = data
			}.Map(delegate(Secret s)
			{
				if (!s.HasValues())
				{
					return null;
				}
				return s;
			});
		}

		public static Secret BuildDockerSecret(string registry, string username, string password, string secretName)
		{
			// The registry credentials are serialized to JSON, encoded as UTF-8 bytes, then
			// base64-encoded. The result is stored under the .dockerconfigjson key.
			return new Secret
			{
				Data = new Dictionary<string, string>
				{
					{
						".dockerconfigjson",
						new DockerConfig.DockerConfig
						{
							Auths = new Dictionary<string, ConfigAuthValue>
							{
								{
									registry,
									new ConfigAuthValue
									{
										Username = username,
										Password = password
									}
								}
							}
						}.Map<DockerConfig.DockerConfig, string>(JsonConvert.SerializeObject).Map<string, byte[]>(Encoding.UTF8.GetBytes).Map<byte[], string>(System.Convert.ToBase64String)
					}
				},
				Metadata = new ObjectMeta
				{
					Name = secretName
				},
				Type = "kubernetes.io/dockerconfigjson"
			};
		}

		public static Secret BuildTlsCertificateSecret(string certificateVariableName, IImmutableVariableDictionary variables)
		{
			// The three other values are read from variables whose names are derived from the
			// certificate variable name through KnownVariables.Certificate.
			string certificateId = variables.Get(certificateVariableName);
			string certificateName = variables.Get(KnownVariables.Certificate.Name(certificateVariableName));
			string certificatePem = variables.Get(KnownVariables.Certificate.CertificatePem(certificateVariableName));
			string privateKey = variables.Get(KnownVariables.Certificate.PrivateKey(certificateVariableName));
			// A null or empty private key throws before anything is built. The message names the
			// certificate through its name variable.
			if (string.IsNullOrEmpty(privateKey))
			{
				throw new Exception("Certificate '" + certificateName + "' does not have a private-key. Certificates used for ingress TLS must have a private-key.");
			}
			return new Secret
			{
				Data = new Dictionary<string, string>
				{
					{
						"tls.crt",
						System.Convert.ToBase64String(Encoding.UTF8.GetBytes(certificatePem))
					},
					{
						"tls.key",
						System.Convert.ToBase64String(Encoding.UTF8.GetBytes(privateKey))
					}
				},
				Metadata = new ObjectMeta
				{
					Name = CertificateSecretName(certificateId)
				},
				Type = "kubernetes.io/tls"
			};
		}

		/// <summary>
		/// Prefixes a non-blank id, so an id of Certificates-1 gives
		/// octopus-certificate-Certificates-1. A null, empty or whitespace id gives null.
		/// </summary>
		public static string CertificateSecretName(string certificateId)
		{
			if (!string.IsNullOrWhiteSpace(certificateId))
			{
				return "octopus-certificate-" + certificateId;
			}
			return null;
		}

		public bool HasValues()
		{
			// Requires a metadata name and a data dictionary with at least one entry. Labels and
			// Type are not considered.
			return Metadata?.Name != null && Data != null && Enumerable.Any(Data);
		}
	}
}
