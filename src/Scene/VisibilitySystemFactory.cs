/*
 * Keeps one shared registry that maps visibility system names to creator objects. The private
 * constructor registers one creator under "SimpleVisibilitySystem" before any caller can reach the
 * instance. Callers can register more creators and look them up by name. An unknown name gives
 * null rather than an exception.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using Engine.Base;

namespace Engine.Scene {
    public class VisibilitySystemFactory {
        public static VisibilitySystemFactory Instance {
            get { return _instance; }
        }

        public bool SimplifyLighting {
			get { return _simplifyLighting; }
			set { _simplifyLighting = value; }
		}

        public void RegisterCreator(string visibilitySystemName, IVisibilitySystemCreator creator) {
            // Dictionary.Add throws ArgumentException for a name that is already present,
            // including a second registration of "SimpleVisibilitySystem".
            _map.Add(visibilitySystemName, creator);
        }

        public IVisibilitySystemCreator GetCreatorByName(string visiblitySystemName) {
            if (_map.ContainsKey(visiblitySystemName)) {
                return _map[visiblitySystemName];
            }
            return null;
        }

        private Dictionary<string, IVisibilitySystemCreator> _map = new Dictionary<string, IVisibilitySystemCreator>();

        private VisibilitySystemFactory() {
            RegisterCreator("SimpleVisibilitySystem", SimpleVisibilitySystemCreator.Instance);
        }

        /// <summary>
        /// The static initializer runs the private constructor once, so the built-in creator is
        /// present on first access to Instance.
        /// </summary>
        private static VisibilitySystemFactory _instance = new VisibilitySystemFactory();

		private bool _simplifyLighting;
	}
}
