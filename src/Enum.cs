/*
 * Numbers the two signer kinds 0 and 1 in a nested enum.
 */
namespace EcuswebAppSign
{
    public class Enum
    {
        public enum Signer
        {
            ThuPhi_DoanhNghiep = 0,
            ThuPhi_QuanHaiAn = 1
        }
    }
}
