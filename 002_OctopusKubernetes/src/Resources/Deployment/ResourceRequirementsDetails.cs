/*
 * Holds cpu, memory and ephemeral storage quantities as trimmed-or-null strings. Each Valid flag
 * accepts null and otherwise requires a match against ResourceValidation.QuantityRegex. HasValues
 * is true when any of the three is non-null.
 */
using YamlDotNet.Serialization;

namespace Octopus.Kubernetes.Resources.Deployment
{
    public class ResourceRequirementsDetails : IHasValue
    {
        string cpu;
        string memory;
        string ephemeralStorage;

        public string Cpu { get => cpu.GetTrimmedOrNullField(); set => cpu = value; }

        [YamlIgnore]
        public bool CpuValid => Cpu == null || ResourceValidation.QuantityRegex.IsMatch(Cpu);

        public string Memory { get => memory.GetTrimmedOrNullField(); set => memory = value; }

        [YamlIgnore]
        public bool MemoryValid => Memory == null || ResourceValidation.QuantityRegex.IsMatch(Memory);

        /// <summary>
        /// The alias, with naming conventions turned off, keeps the hyphenated key
        /// ephemeral-storage in YAML instead of a name derived from the property.
        /// </summary>
        [YamlMember(Alias = "ephemeral-storage", ApplyNamingConventions = false)]
        public string EphemeralStorage { get => ephemeralStorage.GetTrimmedOrNullField(); set => ephemeralStorage = value; }

        [YamlIgnore]
        public bool EphemeralStorageValid => EphemeralStorage == null || ResourceValidation.QuantityRegex.IsMatch(EphemeralStorage);

        public bool HasValues()
        {
            return Cpu != null || Memory != null || EphemeralStorage != null;
        }
    }
}
