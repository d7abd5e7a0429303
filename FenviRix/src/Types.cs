/*
 * Declares an enum of two Bluetooth connection kinds inside an otherwise empty class.
 */
namespace FenviRix
{
    public class Types
    {
        public enum BluetoothType
        {
            BluetoothSPP,
            BluetoothBLE,
        };

        public Types()
        {
        }
    }
}
