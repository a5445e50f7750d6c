/*
 * Marks a configuration member as required only while UseSchemaDefaults is true.
 */
using MFiles.VAF.Configuration.Validation;

namespace GraphConnector.Configuration.ConditionalRequirements
{
    public class RequiredIfUseSchemaDefaultsEnabled : IConditionalRequirement
    {
        public string Description => "This property is required because the Schema Defaults flag is enabled.";

        public string JsPath => ".parent._children{.key == 'UseSchemaDefaults' && .value == true }";

        public bool IsRequired(object conf)
        {
            // A null or non-ConnectionSettings argument is replaced by a fresh ConnectionSettings,
            // so the answer then rests on that type's default flag value.
            return ((conf as ConnectionSettings) ?? new ConnectionSettings()).UseSchemaDefaults;
        }
    }
}
