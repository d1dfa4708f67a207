/*
 * Turns the names used in effect data into objects. GeneratePA builds particle actions, passing
 * the data table, start frame, duration, interval and parameter string unchanged to each
 * constructor, and CreateDomain builds domains from a parameter string. Both match names exactly
 * and case-sensitively and return null for any unknown name, including a null name, so callers
 * have to check the result. A single shared instance is reached through Instance.
 */
namespace Engine.Scene
{
    public class PAFactory
    {
        /// <summary>
        /// Private so that the static _instance is the only object of this type.
        /// </summary>
        private PAFactory()
        {

        }
        public static PAFactory Instance
        {
            get { return _instance; }
        }
        
        /// <summary>
        /// Action names are capitalised, so a lower-case name such as source falls through to null.
        /// A new action type needs a case here whose string matches the data exactly.
        /// </summary>
        public ParticleActionBase GeneratePA(string className, SFXDataTable dataTable, int start, int duration, int interval, string parameters)
        {
            switch(className)
            {
            // Each case returns a new object on every call, so actions built from the same name
            // share no state through this factory.
            case "Source":
                return new PASource(dataTable, start, duration, interval, parameters);
            // Matching is on the whole string, so SourceV and Source are unrelated cases and no
            // prefix or suffix is interpreted here.
            case "SourceV":
                return new PASourceV(dataTable, start, duration, interval, parameters);
            case "KillOld":
                return new PAKillOld(dataTable, start, duration, interval, parameters);
            case "Sink":
                return new PASink(dataTable, start, duration, interval, parameters);
            case "Move":
                return new PAMove(dataTable, start, duration, interval, parameters);   
            case "ColorD":
                return new PAColorD(dataTable, start, duration, interval, parameters);
            case "ColorChange":
                return new PAColorChange(dataTable, start, duration, interval, parameters);
            case "ColorRandom":
                return new PAColorRandom(dataTable, start, duration, interval, parameters);
            case "ColorTarget":
                return new PAColorTarget(dataTable, start, duration, interval, parameters);
            case "VelocityD":
                return new PAVelocityD(dataTable, start, duration, interval, parameters);
            case "VelocityChange":
                return new PAVelocityChange(dataTable, start, duration, interval, parameters);
            case "VelocityTarget":
                return new PAVelocityTarget(dataTable, start, duration, interval, parameters);
            case "VelocityDiscDV":
                return new PAVelocityDiscDV(dataTable, start, duration, interval, parameters);
            case "AlphaD":
                return new PAAlphaD(dataTable, start, duration, interval, parameters);
            case "AlphaChange":
                return new PAAlphaChange(dataTable, start, duration, interval, parameters);
            case "AlphaTarget":
                return new PAAlphaTarget(dataTable, start, duration, interval, parameters);
            case "AlphaRandom":
                return new PAAlphaRandom(dataTable, start, duration, interval, parameters);
            case "SizeD":
                return new PASizeD(dataTable, start, duration, interval, parameters);
            case "SizeChange":
                return new PASizeChange(dataTable, start, duration, interval, parameters);
            case "SizeTarget":
                return new PASizeTarget(dataTable, start, duration, interval, parameters);
            case "AngleD":
                return new PAAngleD(dataTable, start, duration, interval, parameters);
            case "AngleChange":
                return new PAAngleChange(dataTable, start, duration, interval, parameters);
            case "RotationD":
                return new PARotationD(dataTable, start, duration, interval, parameters);
            case "RotationTarget":
                return new PARotationTarget(dataTable, start, duration, interval, parameters);
            case "Gravity":
                return new PAGravity(dataTable, start, duration, interval, parameters);
            case "MoveToTarget":
                return new PAMoveToTarget(dataTable, start, duration, interval, parameters);
            case "Damping":
                return new PADamping(dataTable, start, duration, interval, parameters);
            case "Drag":
                return new PADrag(dataTable, start, duration, interval, parameters);
            case "Turbulence":
                return new PATurbulence(dataTable, start, duration, interval, parameters);
            case "Turbulence3D":
                return new PATurbulence3D(dataTable, start, duration, interval, parameters);
            // A null return signals an unrecognised action name; no exception is thrown here.
            default:
                return null;
            }
        }

        /// <summary>
        /// Domain names are all lower case, unlike the action names above, and only the parameter
        /// string reaches the domain constructor.
        /// </summary>
        public IParticleDomain CreateDomain(string domainName, string parameters)
        {
            switch (domainName)
            {
                case "point":
                    return new PDPoint(parameters);
                case "line":
                    return new PDLine(parameters); 
                case "triangle":
                    return new PDTriangle(parameters); 
                case "rectangle":
                    return new PDRectangle(parameters); 
                case "plane":
                    return new PDPlane(parameters); 
                case "box":
                    return new PDBox(parameters); 
                case "cylinder":
                    return new PDCylinder(parameters); 
                case "cone":
                    return new PDCone(parameters); 
                case "sphere":
                    return new PDSphere(parameters); 
                case "blob":
                    return new PDBlob(parameters); 
                case "disc":
                    return new PDDisc(parameters); 

                // Unknown domain names give null, as with actions.
                default:
                    return null;
            }
        }
        /// <summary>
        /// The static initializer creates this instance before Instance first returns it.
        /// </summary>
        private static PAFactory _instance = new PAFactory();

    }
}
