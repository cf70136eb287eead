/*
 * Checks that rebinding Jump's key is refused when another action holds it. An accepted rebinding
 * shows in the label, survives Reset through Changes and Load, and a malformed Load drops it.
 */
using UnityEngine;
using Xunit;

namespace AntWorld.Tests
{
    public class BindingsTests
    {
        [Fact]
        public void RebindingIsRefusedWhenTakenAndKeptThroughChangesResetAndLoad()
        {
            Engine.Reset();
            Bindings.Use(Stage.Actions());
            Assert.Equal("Space", Bindings.Label("Jump", "<Keyboard>/space"));
            Assert.Equal("", Bindings.Label("Jump", "<Keyboard>/q"));

            // Refused: Give returns the action already bound to W, "Move", and Jump keeps Space. A
            // null return means the new key was taken.
            Assert.Equal("Move", Bindings.Give("Jump", "<Keyboard>/space", "<Keyboard>/w"));
            Assert.Equal("Space", Bindings.Label("Jump", "<Keyboard>/space"));

            Assert.Null(Bindings.Give("Jump", "<Keyboard>/space", "<Keyboard>/j"));
            Assert.Equal("J", Bindings.Label("Jump", "<Keyboard>/space"));
            Assert.False(Bindings.IsUsual("Jump", "<Keyboard>/space"));
            string changes = Bindings.Changes;

            Bindings.Reset();
            Assert.True(Bindings.IsUsual("Jump", "<Keyboard>/space"));
            Bindings.Load(changes);
            Assert.Equal("J", Bindings.Label("Jump", "<Keyboard>/space"));
            // Text that cannot be read as overrides leaves Jump on its usual key again.
            Bindings.Load("{ not the overrides");
            Assert.Equal("Space", Bindings.Label("Jump", "<Keyboard>/space"));
        }
    }
}
