/*
 * Checks that ChestSortPanel.OpenPatch.ModifierHeld follows the UI/ChestRulesModifierKey config
 * entry, and that KeyCode.None means no modifier is needed. The finally block puts the default
 * back and releases both keys, because the config and the key state are shared by every test in
 * the Host collection.
 */
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class ChestSortUiTuningTests
    {
        [Fact]
        public void ChestRulesModifierFollowsItsSetting()
        {
            // Binding the same section and key gives back the entry that the panel reads, so
            // setting Value here changes which key ModifierHeld checks.
            var key = Host.GalmeRex.Config.Bind("UI", "ChestRulesModifierKey", KeyCode.LeftShift);
            try
            {
                key.Value = KeyCode.LeftAlt;
                Input.SetKey(KeyCode.LeftAlt, true);
                Assert.True(ChestSortPanel.OpenPatch.ModifierHeld()); // stock: Shift is not held
                Input.SetKey(KeyCode.LeftShift, true);
                Input.SetKey(KeyCode.LeftAlt, false);
                // With the setting on LeftAlt, holding Shift alone no longer counts.
                Assert.False(ChestSortPanel.OpenPatch.ModifierHeld());
                Input.SetKey(KeyCode.LeftShift, false);
                // With no key configured, the check passes even though no key is held.
                key.Value = KeyCode.None;
                Assert.True(ChestSortPanel.OpenPatch.ModifierHeld());
            }
            finally
            {
                key.Value = KeyCode.LeftShift;
                Input.SetKey(KeyCode.LeftAlt, false);
                Input.SetKey(KeyCode.LeftShift, false);
            }
        }
    }
}
