/*
 * Turns a tree of categories into a flat list of run-time parameter instances and looks them up
 * again. Registration walks each category depth first, adding its own descriptors before those of
 * its child categories, and creates one instance per descriptor through CreateStoreInstance.
 * Lookups return the first instance whose descriptor matches, so a descriptor registered twice has
 * two instances and only the earlier one is found.
 */
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace ControllerTools.Common.Parameters {
    public class StandardParameterStore : IParameterStoreService {
        #region Members
        private IList<ControllerParameter> _parameters;
        private static readonly Logger Log = LogManager.GetLogger("StandardParameterStore");
        #endregion
        #region Constructor
        public StandardParameterStore() {
            _parameters = new List<ControllerParameter>();
        }
        #endregion
        #region IParameterStoreService Members

        /// <summary>
        /// Does the same walk as Register(ParameterCategory) for each top-level category, with one
        /// debug log entry for the whole call.
        /// </summary>
        public void Register(IList<ParameterCategory> categories) {
            Log.Debug("Register(categories)");
            foreach (var category in categories) {
                foreach (var parameter in category.Parameters) {
                    Register(parameter);
                }

                foreach (var parameterCategory in category.Categories) {
                    Register(parameterCategory);
                }
            }
        }

        public void Register(ParameterCategory category) {
            foreach (var parameter in category.Parameters) {
                Register(parameter);
            }

            foreach (var parameterCategory in category.Categories) {
                Register(parameterCategory);
            }
        }

        /// <summary>
        /// Register the provided parameter into storage.
        /// </summary>
        /// <param name="descriptor">The descriptor whose run-time instance is stored</param>
        public void Register(ControllerParameterDescriptor descriptor) {
            Log.Debug("Registering parameter {0} - {1}", descriptor.Id, descriptor.Name);
            // An exception from CreateStoreInstance, such as an enumeration descriptor with no
            // base type, is not caught and stops registration of the remaining descriptors.
            var instance = descriptor.CreateStoreInstance();
            
            if (instance != null) {
                _parameters.Add(instance);
            }
            else {
                Log.Error("descriptor.CreateStoreInstance failed for parameter {0}", descriptor.Id);
            }
        }

        public ControllerParameter Get(ControllerParameterDescriptor descriptor) {
            // Matches with Equals on the descriptor; null when nothing matches.
            return _parameters.FirstOrDefault(p => p.Descriptor.Equals(descriptor));
        }

        public ControllerParameter Get(uint id) {
            return _parameters.FirstOrDefault(p => p.Descriptor.Id == id);
        }

        /// <summary>
        /// The store's own list is returned, not a copy, so adding or removing through it changes
        /// the store.
        /// </summary>
        public IList<ControllerParameter> GetAll() {
            return _parameters;
        }
        #endregion
    }
}
