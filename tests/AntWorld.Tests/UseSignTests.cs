/*
 * Checks the sign the HUD shows over the nearest usable thing, and the thought bubble that using
 * it brings up. The tests use a Game harness that starts a scene, runs frames and presses input
 * paths. Signed holds only when the sign group is fully shown and sits just above the thing's
 * nearest point on screen. The three tests cover the mouse, key and pad pictures, the friend's
 * face and held item, and how sign and bubble hide when the thing speaks or leaves the window.
 */
using UnityEngine;
using Xunit;

namespace AntWorld.Tests
{
    public class UseSignTests
    {
        static bool Signed(Game game, Interactable at)
        {
            var hud = game.Hud;
            // The point is the target's spot nearest the ant's controller centre, raised by
            // signHeight. If that point is off screen or the sign is not fully faded in, there is
            // no sign.
            if (hud.signGroup.alpha < 1f || !hud.OnScreen(at.PointNear(game.Ant.controller.Centre) + Vector3.up * at.signHeight, out var there)) return false;
            // The sign sits 26 units above that point, within 5.01: with the point at (100, 200),
            // the sign must lie near (100, 226).
            return (hud.sign.anchoredPosition - there - new Vector2(0, 26)).magnitude <= 5.01f;
        }

        [Fact]
        public void TheNearestThingShowsTheSignWithWhoseWorkItIsAndUsingItThinksForAWhile()
        {
            using var game = new Game();
            ScarfFringe fringe = null;
            game.Start(g =>
            {
                // Roll's party mark at 1 is what the last test leaves unset, and there no face
                // appears.
                g.Story["party.roll"] = 1;
                fringe = g.Fringe(new Vector3(0, 0, 1.6f));
                // The fringe at 1.6 is nearer the ant than the caterpillar at 2.8, so the fringe
                // becomes the target.
                g.Caterpillar("caterpillar", new Vector3(0, 0, 2.8f));
            });
            var hud = game.Hud;
            game.Frames(0.3f);
            Assert.Same(fringe, game.Ant.hands.Target);
            Assert.True(Signed(game, fringe));
            Assert.True(hud.signPicture.enabled);
            // With Use on its default mouse button, the sign shows the mouse picture and no key.
            Assert.Same(hud.signMouse, hud.signPicture.sprite);
            Assert.False(hud.signKey.activeSelf);
            Assert.True(hud.signFriend.activeSelf);
            Assert.Same(game.Roll.portrait, hud.signFriendFace.sprite);

            // Alone, the ant only tugs at the strand, and thinks it takes two; busy, it has nothing in reach.
            game.Press("<Mouse>/leftButton");
            var bubbles = game.Bubbles;
            Assert.Same(fringe.takesTwo, bubbles.Showing);
            Assert.Null(game.Ant.hands.Target);
            game.Frames(0.5f);
            Assert.Equal(1f, bubbles.group.alpha);
            // The thought reads roll plus ant equals strand: three pictures, with the fourth slot
            // hidden.
            Assert.Equal(new[] { "roll", "ant", "strand" }, new[] { bubbles.pictures[0].sprite.name, bubbles.pictures[1].sprite.name, bubbles.pictures[2].sprite.name });
            Assert.False(bubbles.pictures[3].gameObject.activeSelf);
            Assert.Equal((bubbles.plusSign, bubbles.equalsSign), (bubbles.joins[0].sprite, bubbles.joins[1].sprite));
            Assert.True(bubbles.puffs[0].gameObject.activeSelf);
            Assert.False(bubbles.tail.gameObject.activeSelf);

            // It stays 3.4 seconds and 1.5 more for each picture, then goes.
            game.Frames(7.2f);
            Assert.True(bubbles.Up);
            game.Frames(0.6f);
            Assert.Null(bubbles.Showing);
            Assert.Equal(0f, bubbles.group.alpha);
            Assert.Empty(game.Errors);
        }

        [Fact]
        public void TheSignShowsTheKeyUseIsGivenToAndThePadsPictureWithAPad()
        {
            using var game = new Game();
            ScarfFringe fringe = null;
            game.Start(g => fringe = g.Fringe(new Vector3(0, 0, 1.6f)));
            var hud = game.Hud;

            // The test expects Give to return null here. From then on Use answers to E, and the
            // sign shows a key labelled E with no picture.
            Assert.Null(Bindings.Give("Use", "<Mouse>/leftButton", "<Keyboard>/e"));
            game.Frames(0.3f);
            Assert.True(Signed(game, fringe));
            Assert.False(hud.signPicture.enabled);
            Assert.True(hud.signKey.activeSelf);
            Assert.Equal("E", hud.signKeyLabel.text);
            game.Press("<Keyboard>/e");
            Assert.Same(fringe.takesTwo, game.Bubbles.Showing);

            // Pressed again while the thought is up, it puts the thought away; then a pad's button is touched.
            game.Frames(2f);
            game.Press("<Keyboard>/e");
            game.Frames(0.3f);
            Assert.Null(game.Bubbles.Showing);
            game.Press("<Gamepad>/dpad/up");
            game.Frames(0.3f);
            // A single pad press is enough to switch the sign to the pad picture, and the single
            // key press below switches it back.
            Assert.True(Controls.Pad);
            Assert.True(Signed(game, fringe));
            Assert.True(hud.signPicture.enabled);
            Assert.Same(hud.signPad, hud.signPicture.sprite);
            Assert.False(hud.signKey.activeSelf);
            game.Press("<Keyboard>/e");
            Assert.False(Controls.Pad);
            Assert.Empty(game.Errors);
        }

        [Fact]
        public void TheSignHoldsOutWhatIsWornShowsNoFaceOfOneNotJoinedAndGivesWayToTheThingSpeaking()
        {
            using var game = new Game();
            ScarfFringe fringe = null;
            Caterpillar caterpillar = null;
            game.Start(g =>
            {
                var prefabs = new GameObject("Prefabs");
                // The thorn hangs under an inactive parent, so it exists as a catalogue entry
                // without being active in the scene.
                prefabs.SetActive(false);
                var thorn = new GameObject("Thorn").AddComponent<Trinket>();
                thorn.transform.SetParent(prefabs.transform, false);
                thorn.id = "thorn";
                thorn.icon = Stage.Picture("thorn");
                g.Bag.catalogue = new Item[] { thorn };
                g.Bag.startingItems = new[] { "thorn" };
                caterpillar = g.Caterpillar("caterpillar", new Vector3(0, 0, 2f));
                // The fringe is set 20 units aside, so the caterpillar at 2 is the nearest thing
                // until the ant is moved.
                fringe = g.Fringe(new Vector3(20, 0, 1.6f));
            });
            var hud = game.Hud;

            game.Bag.Equip(game.Bag.Kind("thorn"));
            game.Frames(0.3f);
            Assert.True(Signed(game, caterpillar));
            // With the thorn equipped, the sign holds out its icon, and the caterpillar gets no
            // friend face.
            Assert.True(hud.signItem.gameObject.activeSelf);
            Assert.Equal("thorn", hud.signItem.sprite.name);
            Assert.False(hud.signFriend.activeSelf);

            // The fringe is Roll's work, but Roll has not joined: no face, and the thorn held out.
            game.Party.Place(game.Ant, new Vector3(20, 0, 0), Quaternion.identity);
            game.Frames(0.3f);
            Assert.True(Signed(game, fringe));
            Assert.False(hud.signFriend.activeSelf);
            Assert.True(hud.signItem.gameObject.activeSelf);

            // Nothing worn, and spoken to, the caterpillar answers: the sign gives way to what it says.
            game.Party.Place(game.Ant, Vector3.zero, Quaternion.identity);
            game.Bag.Unequip();
            game.Frames(0.3f);
            Assert.True(Signed(game, caterpillar));
            Assert.False(hud.signItem.gameObject.activeSelf);
            game.Press("<Mouse>/leftButton");
            game.Frames(0.3f);
            // Speaking keeps the caterpillar as the target but fades the sign out completely.
            Assert.Same(caterpillar.bubbles[0], game.Bubbles.Showing);
            Assert.Same(caterpillar, game.Ant.hands.Target);
            Assert.Equal(0f, hud.signGroup.alpha);

            // Off the side of the window, though still before the camera, he is not seen, nor is what he says.
            caterpillar.transform.position = new Vector3(60, 0, 2f);
            game.Frames(0.1f);
            // The bubble is still the one Showing; only its group fades to 0, so it is hidden by
            // alpha and not closed.
            Assert.Same(caterpillar.bubbles[0], game.Bubbles.Showing);
            Assert.Equal(0f, game.Bubbles.group.alpha);
            Assert.Empty(game.Errors);
        }
    }
}
