/*
 * Marks a configuration member as required only while UseSchemaDefaults is false.
 */
using MFiles.VAF.Configuration.Validation;

namespace GraphConnector.Configuration.ConditionalRequirements
{
    public class RequiredIfUseSchemaDefaultsDisabled : IConditionalRequirement
    {
        public string Description => "This property is required because the Schema Defaults flag is disabled.";

        public string JsPath => ".parent._children{.key == 'UseSchemaDefaults' && .value == false }";

        public bool IsRequired(object conf)
        {
            // A null or non-ConnectionSettings argument is replaced by a fresh ConnectionSettings,
            // so the answer then rests on that type's default flag value.
            return !((conf as ConnectionSettings) ?? new ConnectionSettings()).UseSchemaDefaults;
        }
    }
}
