/*
 * Runs the automatic channel sequences of MainViewModel. Each Run method keeps a bool array with
 * one entry per DoChannels item, sets DoModeDetailText for the step, passes the array to
 * ApplyDoPatternAsync and then waits. The loops never end normally; they stop only when the token
 * is cancelled, either through ThrowIfCancellationRequested or through the awaited calls that take
 * the token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalbeLix.Wpf.Infrastructure;

namespace DalbeLix.Wpf.ViewModels
{
    /// <summary>
    /// 监控界面视图模型。
    /// </summary>
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        #region Enums
        private enum ConnectionLifecycleState { Disconnected, Connecting, Connected, Reconnecting, Disconnecting }
        private enum DoAutomationMode { Marquee, Flow, Irrigation }
        #endregion

        private async Task RunIrrigationAsync(CancellationToken token)
        {
            var states = new bool[DoChannels.Count];
            // A single channel has no other channel to hand over to, so it stays on and the
            // pattern is re-sent every DoIrrigationMinutes, with that value re-read each round.
            if (states.Length == 1) { states[0] = true; while (true) { token.ThrowIfCancellationRequested(); DoModeDetailText = DoChannels[0].Code + " 灌溉中"; await ApplyDoPatternAsync(states, token); await DelaySecondsAsync(DoIrrigationMinutes * 60.0, token); } }
            int active = 0; states[active] = true; DoModeDetailText = DoChannels[active].Code + " 灌溉中";
            // activeSeconds is read only once, so a later change to DoIrrigationMinutes does not
            // reach the multi-channel loop until the loop restarts; DoIrrigationOverlapSeconds is
            // re-read at every handover.
            await ApplyDoPatternAsync(states, token); double activeSeconds = DoIrrigationMinutes * 60.0;
            await DelaySecondsAsync(activeSeconds, token);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // At each handover the next channel switches on while the current one is still on,
                // and the sequence wraps from the last channel to the first.
                int next = (active + 1) % states.Length; states[next] = true; DoModeDetailText = DoChannels[active].Code + " → " + DoChannels[next].Code + " 重叠切换";
                await ApplyDoPatternAsync(states, token);
                await DelaySecondsAsync(DoIrrigationOverlapSeconds, token);
                states[active] = false; active = next; DoModeDetailText = DoChannels[active].Code + " 灌溉中";
                await ApplyDoPatternAsync(states, token);
                // The overlap counts toward the new channel's slot, and an overlap longer than the
                // slot gives a wait of 0. Example: 10 minutes with a 30 s overlap means each
                // channel runs 30 s with its predecessor, 570 s alone and 30 s with its successor,
                // 630 s in all.
                await DelaySecondsAsync(Math.Max(0.0, activeSeconds - DoIrrigationOverlapSeconds), token);
            }
        }

        private async Task RunMarqueeAsync(CancellationToken token)
        {
            var states = new bool[DoChannels.Count];
            while (true)
            {
                for (int active = 0; active < states.Length; active++)
                {
                    token.ThrowIfCancellationRequested();
                    // Exactly one channel is on at each step, cycling through the channels and
                    // wrapping back to the first.
                    for (int i = 0; i < states.Length; i++) states[i] = i == active;
                    DoModeDetailText = "正在执行 " + DoChannels[active].Code;
                    await ApplyDoPatternAsync(states, token);
                    await DelayTenthsAsync(DoStepTenths, token);
                }
            }
        }

        /// <summary>
        /// Flow sequence: channels switch on one after another and stay on, then all switch off;
        /// each step lasts DoStepTenths tenths of a second.
        /// </summary>
        private async Task RunFlowAsync(CancellationToken token)
        {
            var states = new bool[DoChannels.Count];
            while (true)
            {
                for (int active = 0; active < states.Length; active++)
                {
                    token.ThrowIfCancellationRequested();
                    states[active] = true;
                    DoModeDetailText = "正在执行 " + DoChannels[active].Code;
                    await ApplyDoPatternAsync(states, token);
                    await DelayTenthsAsync(DoStepTenths, token);
                }
                token.ThrowIfCancellationRequested();
                // Once every channel is on, all switch off for one extra step, so n channels take
                // n + 1 steps; with 3 channels the patterns are 100, 110, 111 and 000.
                for (int i = 0; i < states.Length; i++) states[i] = false;
                DoModeDetailText = "全部关闭";
                await ApplyDoPatternAsync(states, token);
                await DelayTenthsAsync(DoStepTenths, token);
            }
        }
    }
}
