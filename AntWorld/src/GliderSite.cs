/*
 * Runs the building of the glider on the sill as a series of scenes steered by story marks. Use
 * picks its action by stage: at stage 0, with the design known, the ant puts the missing parts
 * down one at a time; with all five in, Roll holds the frame and Snip assembles it, which sets
 * stage 1 and opens the wings; Flick's inspection then folds them and sets stage 2; at stage 2 the
 * ant starts the departure once the bird is friendly. _busy blocks new actions while a scene runs
 * and _holder records who holds the frame; both are cleared when the story is restored. Needs
 * tells the interaction system who may act at each point.
 */
using System.Collections;
using UnityEngine;

namespace AntWorld
{
        public class GliderSite : Interactable, IPartyJob
        {
                public Story        story;
                public Inventory    inventory;

                public Glider       glider;
                public Moth         flick;
                public Bird         bird;
                public Departure    departure;

                public Quaternion   rollTurn = Quaternion.identity;
                public Quaternion   snipTurn = Quaternion.identity;
                public Quaternion   antTurn  = Quaternion.identity;
                public Quaternion   flickTurn = Quaternion.identity;

                [Tooltip("Where Roll stands to hold the frame, Snip to put it together, the ant to put a part down.")]
                public Vector3 rollStands, snipStands, antStands;

                [Tooltip("Where Flick comes to look it over.")]
                public Vector3 flickStands;

                [Header("What the ant thinks here")]
                [Tooltip("Before the design is known: something could be built here, but what?")]
                public Bubble noDesign = new Bubble();

                [Tooltip("The design known, and nothing of it in the bag: the parts it still lacks are shown by their ghosts; this is the ant's shrug at it.")]
                public Bubble lacking = new Bubble();

                [Tooltip("Ready, and the bird not yet a friend: the bird, and Chirp's answer.")]
                public Bubble needsTheBird = new Bubble();

                /// <summary>
                /// Each entry pairs a story mark with the item it takes; the last two are the two
                /// leaves and share one mark, which counts leaves rather than acting as a flag.
                /// </summary>
                static readonly (string story, string item)[] Parts = {
                        ("site.spar", "bedroom.spar"),
                        ("site.swab", "swab"),
                        ("site.hook", "hook"),
                        ("site.leaf", "bedroom.leaf"),
                        ("site.leaf", "bedroom.leaf"),
                };

                /// <summary>
                /// The member holding the frame: set by Hold, cleared by Release or at the end of
                /// Assemble.
                /// </summary>
                PartyMember _holder;
                bool        _busy;

                int Mark (string name)
                {
                        return story != null ? story[name] : 0;
                }

                int  Stage  { get { return Mark("glider"); } }
                bool Design { get { return Mark("design") != 0; } }
                bool AllIn
                {
                        get
                        {
                                return Mark("site.spar") != 0 && Mark("site.swab") != 0
                                    && Mark("site.hook") != 0 && Mark("site.leaf") >= 2;
                        }
                }

                /// <summary>
                /// Closed while a scene runs, after landing, or while the departure plays.
                /// </summary>
                public override bool Open { get { return !_busy && Mark("landed") == 0
                                                      && (departure == null || !departure.Playing); } }

                /// <summary>
                /// Returns "" when this interactor may act, else who is needed. With all parts in
                /// at stage 0 and nobody holding, Snip gets "roll"; once Roll holds, Roll and Snip
                /// get "" and the ant gets "snip"; at stage 1 anyone may act.
                /// </summary>
                public override string Needs (Interactor who)
                {
                        if (Stage >= 2 || !AllIn) return who.IsAnt ? "" : "ant";
                        if (Stage == 1)           return "";
                        if (_holder == null)  return who.Who == "roll" ? "" : "roll";
                        return (who.Who == "snip" || who.Who == "roll") ? "" : "snip";
                }

                void Start ()
                {
                        if (story != null) story.Restored += Restored;
                }

                void OnDestroy ()
                {
                        if (story != null) story.Restored -= Restored;
                }

                void Restored ()
                {
                        // Any scene in progress is abandoned, and the site's own state is reset to
                        // match the restored story.
                        StopAllCoroutines();
                        _holder = null;
                        _busy   = false;
                }

                public override void Use (Interactor who)
                {
                        if (_busy) return;

                        if (Stage >= 2)
                        {
                                if (!who.IsAnt) { who.Do(who.Fail(transform.position, "ant")); return; }
                                // The departure needs the bird Friendly and a departure assigned;
                                // otherwise the ant shows the bird thought.
                                if (bird != null && bird.Friendly && departure != null) departure.Begin();
                                else who.Think(needsTheBird);
                                return;
                        }

                        // Stage 1 with no scene running means the inspection is still owed, so any
                        // user restarts it.
                        if (Stage == 1) { StartCoroutine(Inspection()); return; }

                        if (!Design) { who.Think(noDesign); return; }

                        if (!AllIn)
                        {
                                if (!who.IsAnt) { who.Do(who.Fail(transform.position, "ant")); return; }
                                Bring(who);
                                return;
                        }

                        // Roll toggles: the first use holds the frame, the next lets go.
                        if (who.Who == "roll")
                        {
                                if (_holder == null) StartCoroutine(Hold(who));
                                else                 LetGo(who.member);
                                return;
                        }

                        // Snip can assemble only while someone holds the frame.
                        if (who.Who == "snip" && _holder != null) { StartCoroutine(Assemble(who)); return; }
                        who.Do(who.Fail(transform.position, _holder == null ? "roll" : "snip"));
                }

                void Bring (Interactor ant)
                {
                        // Prefers the item the ant is offering if it fills a missing slot, then
                        // any missing part in the bag, both in Parts order; with nothing offered,
                        // the spar placed, and a swab and a leaf in the bag, index 1, the swab, is
                        // chosen.
                        int part = -1;
                        string offered = ant.Offered;
                        for (int i = 0; i < Parts.Length && part < 0; i++)
                                if (Missing(i) && offered == Parts[i].item) part = i;
                        for (int i = 0; i < Parts.Length && part < 0; i++)
                                if (Missing(i) && inventory != null && inventory.Has(Parts[i].item)) part = i;

                        if (part < 0)
                        {
                                ant.GiveUp(transform.position);
                                ant.Think(lacking);
                                return;
                        }
                        StartCoroutine(PutDown(ant, part));
                }

                bool Missing (int part)
                {
                        // Leaf slots compare against the count: slot 3 is missing while fewer than
                        // 1 leaf is placed, slot 4 while fewer than 2.
                        if (part >= 3) return Mark("site.leaf") < part - 2;
                        return Mark(Parts[part].story) == 0;
                }

                IEnumerator PutDown (Interactor ant, int part)
                {
                        _busy = true;
                        var who = ant.member;
                        var party = who.Party;
                        who.BeginScene();

                        yield return party.Walk(who, antStands, 3f);
                        yield return party.Turn(who, antTurn);
                        ant.Nod(28f, 0.45f);
                        yield return Wait(0.3f);

                        // A leaf raises the count by one; any other part sets its mark to 1.
                        if (inventory != null) inventory.Take(Parts[part].item);
                        if (part >= 3) story["site.leaf"] = Mark("site.leaf") + 1;
                        else           story[Parts[part].story] = 1;

                        yield return Wait(0.4f);
                        who.EndScene();
                        _busy = false;
                }

                IEnumerator Hold (Interactor who)
                {
                        _busy = true;
                        var party = who.member.Party;
                        var woodlouse = who.Creature as Woodlouse;
                        who.member.BeginScene();

                        yield return party.Walk(who.member, rollStands, 3f);
                        yield return party.Turn(who.member, rollTurn);

                        party.Take(who.member, this);
                        _holder = who.member;
                        // Roll's bracing is eased from 0 to 1 over 0.4 seconds after Roll is
                        // recorded as holder.
                        if (woodlouse != null)
                                yield return Over(0.4f, t => woodlouse.Braced = Smooth(t));
                        who.member.EndScene();
                        _busy = false;
                }

                
                public void LetGo (PartyMember who)
                {
                        // Ignored with no holder or while a scene runs.
                        if (_holder == null || _busy) return;
                        StartCoroutine(Release());
                }

                IEnumerator Release ()
                {
                        _busy = true;
                        var who   = _holder;
                        var roll  = who != null ? who.GetComponent<Woodlouse>() : null;
                        if (roll != null)
                                yield return Over(0.3f, t => roll.Braced = 1f - Smooth(t));
                        // The holder is cleared only after the bracing has eased back out.
                        _holder = null;
                        if (who != null && who.Party != null) who.Party.Drop(who);
                        _busy = false;
                }

                /// <summary>
                /// The same stand and turn are given whoever asks.
                /// </summary>
                public void SafePlace (PartyMember who, out Vector3 position, out Quaternion rotation)
                {
                        position = rollStands;
                        rotation = rollTurn;
                }

                IEnumerator Assemble (Interactor who)
                {
                        _busy = true;
                        var member = who.member;
                        var party  = member.Party;
                        var snip   = who.Creature as Earwig;

                        // Stage 1 is written before the animation, and Flying keeps Glider.Show
                        // from reposing the wings when that mark changes.
                        story["glider"] = 1;
                        glider.Flying = true;
                        member.BeginScene();
                        // The overview camera runs alongside the scene and is not waited on.
                        StartCoroutine(party.Overview(26f, 1.8f, 0.8f));

                        yield return party.Walk(member, snipStands, 2.8f);
                        yield return party.Turn(member, snipTurn);

                        if (snip != null)
                        {
                                yield return Over(0.4f, t => { snip.Working = Smooth(t); snip.Leaning = Smooth(t); });
                                yield return glider.Wings(glider.loose, glider.open, 1.4f);
                                // Working swings between 0.6 and 1: the absolute sine makes three
                                // humps over the 0.9 seconds.
                                yield return Over(0.9f, t => snip.Working = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(t * Mathf.PI * 3f)));
                                yield return snip.Snip(2);
                                yield return Over(0.3f, t => { snip.Working = 1f - t; snip.Leaning = 1f - t; });
                                yield return snip.Nod();
                        }
                        else
                                yield return glider.Wings(glider.loose, glider.open, 1.4f);

                        member.EndScene();

                        // The holder is let go inline, since _busy is still true here and LetGo
                        // would return without acting.
                        if (_holder != null)
                        {
                                var roll = _holder.GetComponent<Woodlouse>();
                                if (roll != null) yield return Over(0.4f, t => roll.Braced = 1f - Smooth(t));
                                var held = _holder;
                                _holder = null;
                                party.Drop(held);
                        }

                        // Cleared before Inspection, which sets Flying again for the fold.
                        glider.Flying = false;
                        yield return Inspection();
                }

                IEnumerator Inspection ()
                {
                        _busy = true;

                        if (flick != null)
                        {
                                // Flick is optional; without it the wings fold at once.
                                yield return flick.FlyTo(flickStands, flickTurn, 4.5f);
                                flick.Became(Moth.AtTheSite);
                                flick.LookAt(glider.transform.position, 2f);
                                yield return flick.ShowBalance();
                        }

                        glider.Flying = true;
                        yield return glider.Wings(glider.open, glider.folded, 1.2f);
                        // Stage 2 is set only after the fold, and Flying is cleared after it, so
                        // Show's folded pose agrees with the wings as left.
                        story["glider"] = 2;
                        glider.Flying = false;

                        // _busy stays true until the party's overview has finished.
                        if (Party.Now != null) yield return Party.Now.OverviewDone();
                        _busy = false;
                }

                static IEnumerator Wait (float seconds)
                {
                        // Counts real frame time until the given seconds have passed.
                        for (float t = 0f; t < seconds; t += Time.deltaTime) yield return null;
                }

                static IEnumerator Over (float seconds, System.Action<float> set)
                {
                        // Calls set with t in [0, 1) each frame, then with exactly 1, so the end
                        // value is always reached even for a zero duration.
                        for (float t = 0f; t < 1f; t += Time.deltaTime / Mathf.Max(seconds, 0.01f))
                        {
                                set(t);
                                yield return null;
                        }
                        set(1f);
                }

                static float Smooth (float t)
                {
                        // t is clamped first, so values outside 0..1 give 0 or 1.
                        t = Mathf.Clamp01(t);
                        return t * t * (3f - 2f * t);
                }
        }
}
