/*
 * Runs PdfSignClient on a machine without the pad driver: GetSerial gives null before any Initial,
 * and the sync and async Initial both give DllLoadFail.
 */
using System.Threading.Tasks;
using PdfSign;
using Xunit;

namespace PPLD1000Sign.Tests
{
    public class PdfSignClientTests
    {
        [Fact]
        public void GetSerial_BeforeInitial_GivesNull()
        {
            Assert.Null(new PdfSignClient().PPLD1000_GetSerial());
        }

        [Fact]
        public void Initial_WithoutPadDriver_GivesDllLoadFail()
        {
            Assert.Equal(ErrorCode.DllLoadFail, new PdfSignClient().PPLD1000_Initial(DeviceType.LD1000));
        }

        [Fact]
        public async Task InitialAsync_WithoutPadDriver_GivesDllLoadFail()
        {
            // The async form is tried with LD1000F, so both device types are covered by the
            // missing-driver path.
            Assert.Equal(ErrorCode.DllLoadFail, await new PdfSignClient().PPLD1000_InitialAsync(DeviceType.LD1000F));
        }
    }
}
