/*
 * Three public import switches for doors, furniture and levels, each on by default.
 */
namespace RevitParametricFacade.Core
{
    public class ConnectImportOptions
    {
        public bool DoorFamilies = true;
        public bool FurnitureFamilies = true;
        public bool Levels = true;
    }
}
