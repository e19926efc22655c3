/*
 * Integer flags 1 and 0 used for HasMatchTaxcodeCks and IsSignSuccess.
 */
namespace EcuswebAppSign {
    public class Common
    {
        public const int Yes = 1;
        public const int No = 0;
    }
}
