/*
 * Sets the cart's AlarmLevel on each scan to the worst case found: 2 for a nonzero arm error code
 * or any drive whose node-guarding state is not operational, 1 for clamps out of sync, otherwise
 * 0.
 */
using CartActivator;
using System.Linq;

namespace MedullaAdapter
{
    public class AlarmRoutine : LadderLogic<DiverCartDefinition>
    {
        /// <summary>The NMT state "operational" in a node-guarding reply, without its toggle bit.</summary>
        private const int NodeOperational = 0x05;

        public override void Operation(int iteration)
        {
            // Node states are checked only while the bridge is up, because MCURoutine updates the
            // remote codes only then.
            bool bridgeRunning = cart.Bridge != null && cart.State != DiverCartDefinition.CartState.NotStart;
            byte[] remoteCodes =
            {
                cart.LFLRemoteCode, cart.LFRRemoteCode, cart.RFLRemoteCode, cart.RFRRemoteCode,
                cart.LRLRemoteCode, cart.LRRRemoteCode, cart.RRLRemoteCode, cart.RRRRemoteCode,
                cart.LArmRemoteCode, cart.RArmRemoteCode,
            };
            // 2：夹臂报错，或驱动器未处于运行态；1：夹臂不同步；0：正常
            if (cart.LeftArmErrorCode != 0 || cart.RightArmErrorCode != 0
                || (bridgeRunning && remoteCodes.Any(code => (code & 0x7F) != NodeOperational)))
            {
                cart.AlarmLevel = 2;
            }
            else if (cart.ClampOutOfSync)
            {
                cart.AlarmLevel = 1;
            }
            else
            {
                cart.AlarmLevel = 0;
            }
        }
    }
}
