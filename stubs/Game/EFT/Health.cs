// Stands in for the game's health system: body part health, energy/hydration/temperature/poison values, health
// effects, damage, falls and death (ActiveHealthController), and the stamina pools of a character (Physical).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EFT.Ballistics;
using UnityEngine;

namespace EFT.HealthSystem
{
    /// <summary>A current and maximum value pair.</summary>
    public struct ValueStruct
    {
        public float Current;
        public float Maximum;
        public float Minimum;

        public ValueStruct(float current, float maximum)
        {
            Current = current;
            Maximum = maximum;
            Minimum = 0f;
        }

        public bool AtMinimum => Current <= Minimum;
        public float Normalized => Maximum > 0f ? Current / Maximum : 0f;
    }

    /// <summary>One health value, kept between its minimum and maximum.</summary>
    public class HealthValue
    {
        private float _current;

        public float Minimum { get; protected set; }
        public float Maximum { get; protected set; }
        public float LastDiff;

        public HealthValue(float current, float maximum, float minimum = 0f)
        {
            Init(current, maximum, minimum);
        }

        public virtual float Current
        {
            get => _current;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                float clamped = Mathf.Clamp(value, Minimum, Maximum);
                LastDiff = clamped - _current;
                _current = clamped;
            }
        }

        public bool AtMinimum => _current <= Minimum;
        public ValueStruct Value => new ValueStruct(_current, Maximum) { Minimum = Minimum };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(float current, float maximum, float minimum)
        {
            Minimum = minimum;
            Maximum = maximum;
            _current = Mathf.Clamp(current, minimum, maximum);
            LastDiff = 0f;
        }
    }

    /// <summary>A health value kept as a share of a maximum that can change.</summary>
    public class RelativeHealthValue : HealthValue
    {
        public RelativeHealthValue(float current, float maximum, float minimum = 0f) : base(current, maximum, minimum)
        {
        }

        public override float Current
        {
            get => base.Current;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => base.Current = value;
        }

        public float Relative => Maximum > 0f ? Current / Maximum : 0f;
    }

    /// <summary>The body parts and their health, shared by the game's health controllers.</summary>
    public abstract class BaseHealthController<TEffect> where TEffect : class
    {
        public class BodyPartState
        {
            public HealthValue Health;
            public bool IsDestroyed;

            public BodyPartState(float maximum)
            {
                Health = new HealthValue(maximum, maximum);
            }
        }

        public readonly Dictionary<EBodyPart, BodyPartState> BodyState = new Dictionary<EBodyPart, BodyPartState>();
        public readonly List<TEffect> Effects = new List<TEffect>();

        protected BaseHealthController()
        {
            BodyState[EBodyPart.Head] = new BodyPartState(35f);
            BodyState[EBodyPart.Chest] = new BodyPartState(85f);
            BodyState[EBodyPart.Stomach] = new BodyPartState(70f);
            BodyState[EBodyPart.LeftArm] = new BodyPartState(60f);
            BodyState[EBodyPart.RightArm] = new BodyPartState(60f);
            BodyState[EBodyPart.LeftLeg] = new BodyPartState(65f);
            BodyState[EBodyPart.RightLeg] = new BodyPartState(65f);
        }
    }

    /// <summary>The health of a living character: damage, healing, effects, falls and death.</summary>
    public class ActiveHealthController : BaseHealthController<ActiveHealthController.Effect>
    {
        /// <summary>Fall height (m) from which falls hurt, and damage per metre above it.</summary>
        public const float SafeFallHeight = 3f;
        public const float FallDamagePerMetre = 10f;

        /// <summary>A health effect on a body part, going through its states until removed.</summary>
        public class Effect
        {
            public enum EState { Added, Started, Residued, Removed }

            public ActiveHealthController HealthController;
            public EBodyPart BodyPart;
            public string Type;
            public EState State = EState.Added;
            public float TimeLeft;
            public float DamagePerSecond;
            public bool ForceRemoved;

            public Effect(ActiveHealthController controller, EBodyPart bodyPart, string type, float duration, float damagePerSecond)
            {
                HealthController = controller;
                BodyPart = bodyPart;
                Type = type;
                TimeLeft = duration;
                DamagePerSecond = damagePerSecond;
            }

            /// <summary>Runs the effect for a time step: it hurts its body part and wears off.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void ManualUpdate(float deltaTime)
            {
                if (State == EState.Removed)
                    return;
                if (DamagePerSecond > 0f)
                    HealthController?.ChangeHealth(BodyPart, -DamagePerSecond * deltaTime, default(DamageInfo));
                if (TimeLeft > 0f)
                {
                    TimeLeft -= deltaTime;
                    if (TimeLeft <= 0f)
                        NextState();
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void NextState()
            {
                if (State != EState.Removed)
                    State = State + 1;
            }

            public void ForceRemove()
            {
                ForceRemoved = true;
                State = EState.Removed;
            }
        }

        public Player Player;
        public HealthValue _energy = new HealthValue(100f, 100f);
        public HealthValue _hydration = new HealthValue(100f, 100f);
        public HealthValue _temperature = new HealthValue(36.6f, 40f, 35f);
        public HealthValue _poison = new HealthValue(0f, 100f);
        public float DamageCoeff = 1f;
        public float StaminaCoeff = 1f;
        public float DamageMultiplier = 1f;
        public float Fatigue;
        public bool Encumbered;
        public bool OverEncumbered;
        public EDamageType? KilledBy;

        public event Action<EDamageType> DiedEvent;

        public ActiveHealthController(Player player)
        {
            Player = player;
        }

        public bool IsAlive { get; private set; } = true;

        public ValueStruct GetBodyPartHealth(EBodyPart bodyPart, bool rounded = false)
        {
            if (bodyPart == EBodyPart.Common)
            {
                float current = BodyState.Values.Sum(s => s.Health.Current);
                float maximum = BodyState.Values.Sum(s => s.Health.Maximum);
                return new ValueStruct(current, maximum);
            }
            ValueStruct value = BodyState.TryGetValue(bodyPart, out BodyPartState state) ? state.Health.Value : default(ValueStruct);
            if (rounded)
                value.Current = Mathf.Round(value.Current);
            return value;
        }

        public Effect AddEffect(EBodyPart bodyPart, string type, float duration, float damagePerSecond)
        {
            Effect effect = new Effect(this, bodyPart, type, duration, damagePerSecond);
            Effects.Add(effect);
            return effect;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ManualUpdate(float deltaTime)
        {
            foreach (Effect effect in Effects.ToArray())
                ManualEffectUpdate(effect, deltaTime);
            Effects.RemoveAll(e => e.State == Effect.EState.Removed);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ManualEffectUpdate(Effect effect, float deltaTime)
        {
            effect?.ManualUpdate(deltaTime);
        }

        /// <summary>Damage lowers the body part; a destroyed head or chest kills.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float ApplyDamage(EBodyPart bodyPart, float damage, DamageInfo damageInfo)
        {
            if (!IsAlive || damage <= 0f || !BodyState.TryGetValue(bodyPart, out BodyPartState state))
                return 0f;
            float dealt = Mathf.Min(state.Health.Current, damage * DamageCoeff * DamageMultiplier);
            state.Health.Current -= dealt;
            if (state.Health.AtMinimum)
                DestroyBodyPart(bodyPart, damageInfo.DamageType);
            return dealt;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ChangeHealth(EBodyPart bodyPart, float value, DamageInfo damageInfo)
        {
            if (!IsAlive)
                return false;
            if (value < 0f)
                return ApplyDamage(bodyPart, -value, damageInfo) > 0f;
            if (!BodyState.TryGetValue(bodyPart, out BodyPartState state) || state.IsDestroyed)
                return false;
            state.Health.Current += value;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeEnergy(float value) => _energy.Current += value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeHydration(float value) => _hydration.Current += value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangeTemperature(float value) => _temperature.Current += value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangePoison(float value) => _poison.Current += value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyBodyPart(EBodyPart bodyPart, EDamageType damageType)
        {
            if (!BodyState.TryGetValue(bodyPart, out BodyPartState state))
                return;
            state.IsDestroyed = true;
            state.Health.Current = state.Health.Minimum;
            TryToKillAfterDestroyPart(bodyPart, damageType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryToKillAfterDestroyPart(EBodyPart bodyPart, EDamageType damageType)
        {
            if (bodyPart != EBodyPart.Head && bodyPart != EBodyPart.Chest)
                return false;
            Kill(damageType);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(EDamageType damageType)
        {
            if (!IsAlive)
                return;
            IsAlive = false;
            KilledBy = damageType;
            foreach (BodyPartState state in BodyState.Values)
                state.Health.Current = state.Health.Minimum;
            DiedEvent?.Invoke(damageType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RestoreBodyPart(EBodyPart bodyPart, float healthPenalty)
        {
            if (!IsAlive || !BodyState.TryGetValue(bodyPart, out BodyPartState state) || !state.IsDestroyed)
                return false;
            state.IsDestroyed = false;
            state.Health.Current = state.Health.Maximum * (1f - Mathf.Clamp01(healthPenalty));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FullRestoreBodyPart(EBodyPart bodyPart)
        {
            if (!IsAlive || !BodyState.TryGetValue(bodyPart, out BodyPartState state))
                return false;
            state.IsDestroyed = false;
            state.Health.Current = state.Health.Maximum;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestoreFullHealth()
        {
            if (!IsAlive)
                return;
            foreach (EBodyPart part in BodyState.Keys.ToArray())
                FullRestoreBodyPart(part);
            foreach (Effect effect in Effects)
                effect.ForceRemove();
            Effects.Clear();
        }

        /// <summary>A fall above the safe height hurts both legs.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleFall(float height)
        {
            float damage = (height - SafeFallHeight) * FallDamagePerMetre;
            if (damage <= 0f)
                return;
            DamageInfo info = new DamageInfo { DamageType = EDamageType.Fall, Damage = damage };
            ApplyDamage(EBodyPart.LeftLeg, damage * 0.5f, info);
            ApplyDamage(EBodyPart.RightLeg, damage * 0.5f, info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDamageCoeff(float coeff) => DamageCoeff = coeff;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetStaminaCoeff(float coeff) => StaminaCoeff = coeff;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDamageMultiplier(float value) => DamageMultiplier *= value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetEncumbered(bool encumbered) => Encumbered = encumbered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOverEncumbered(bool encumbered) => OverEncumbered = encumbered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddFatigue() => Fatigue += 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoExternalBuff(EBodyPart bodyPart, float duration) => AddEffect(bodyPart, "ExternalBuff", duration, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoPainKiller() => AddEffect(EBodyPart.Common, "PainKiller", 60f, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoScavRegeneration(float regeneration) => AddEffect(EBodyPart.Common, "ScavRegeneration", 60f, -Mathf.Abs(regeneration));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoPain(EBodyPart bodyPart) => AddEffect(bodyPart, "Pain", 30f, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoBleed(EBodyPart bodyPart) => AddEffect(bodyPart, "LightBleeding", 0f, 0.4f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoRadExposure() => AddEffect(EBodyPart.Common, "RadExposure", 60f, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoStun(float duration) => AddEffect(EBodyPart.Common, "Stun", duration, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoPermanentHealthBoost(float value)
        {
            foreach (BodyPartState state in BodyState.Values)
                state.Health.Init(state.Health.Current + value, state.Health.Maximum + value, state.Health.Minimum);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoFracture(EBodyPart bodyPart) => AddEffect(bodyPart, "Fracture", 0f, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoSandingScreen(float duration) => AddEffect(EBodyPart.Head, "SandingScreen", duration, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoDisorientation(float duration) => AddEffect(EBodyPart.Head, "Disorientation", duration, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoContusion(float duration, float strength) => AddEffect(EBodyPart.Head, "Contusion", duration, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BluntContusion(EBodyPart bodyPart, float armorDurability) => AddEffect(bodyPart, "Contusion", 5f, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoShootOnArmor(EBodyPart bodyPart) => AddEffect(bodyPart, "ShootOnArmor", 1f, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoWoundRelapse(float duration, EBodyPart bodyPart) => AddEffect(bodyPart, "WoundRelapse", duration, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoBurnEyes(float duration) => AddEffect(EBodyPart.Head, "BurnEyes", duration, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoZombieInfection() => AddEffect(EBodyPart.Common, "ZombieInfection", 0f, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryApplySideEffects(DamageInfo damageInfo, EBodyPart bodyPart)
        {
            if (damageInfo.DamageType != EDamageType.Bullet || damageInfo.Damage < 20f)
                return false;
            DoBleed(bodyPart);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoEventEffect(string effectType, EBodyPart bodyPart, float duration) => AddEffect(bodyPart, effectType, duration, 0f);
    }

    /// <summary>The health controller of a player character.</summary>
    public class PlayerHealthController : ActiveHealthController
    {
        public PlayerHealthController(Player player) : base(player)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ManualEffectUpdate(Effect effect, float deltaTime)
        {
            base.ManualEffectUpdate(effect, deltaTime);
        }
    }
}

namespace EFT
{
    /// <summary>A stamina pool that drains with effort and recovers at rest.</summary>
    public class Stamina
    {
        public float TotalCapacity;
        public float Current;
        public float Overuse;
        public bool ForceMode;
        public float RestoreRate = 4f;

        public Stamina(float capacity)
        {
            TotalCapacity = capacity;
            Current = capacity;
        }

        public float Relative => TotalCapacity > 0f ? Current / TotalCapacity : 0f;

        public void UpdateStamina(float value)
        {
            Current = Mathf.Clamp(value, 0f, TotalCapacity);
        }

        public void Consume(float amount)
        {
            float left = Current - amount;
            if (left < 0f)
                Overuse += -left;
            UpdateStamina(left);
        }
    }

    /// <summary>The physical state of a character: body and hands stamina, and oxygen.</summary>
    public class Physical
    {
        public Stamina Stamina = new Stamina(100f);
        public Stamina HandsStamina = new Stamina(70f);
        public Stamina Oxygen = new Stamina(350f);
        public bool Sprinting;

        /// <summary>Sprinting drains body stamina; otherwise the pools recover.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(float deltaTime)
        {
            if (Sprinting)
                Stamina.Consume(10f * deltaTime);
            else
                Restore(Stamina, deltaTime);
            Restore(HandsStamina, deltaTime);
            Restore(Oxygen, deltaTime);
        }

        private static void Restore(Stamina pool, float deltaTime)
        {
            pool.Overuse = Mathf.Max(0f, pool.Overuse - pool.RestoreRate * deltaTime);
            if (pool.Overuse <= 0f)
                pool.UpdateStamina(pool.Current + pool.RestoreRate * deltaTime);
        }
    }
}
