/*
 * Gates the hero's attack, dash, harpoon dash, float, wall jump and binding on per-direction
 * permission flags held on Plugin. Harmony prefixes skip the game method, and postfixes turn a
 * true result false. Private game fields are read through compiled expression-tree getters built
 * once in the static constructor; a getter whose member is not found stays null, and the patch
 * then lets the game run. Attack gating applies at all times, while the dash, harpoon, float,
 * wall-jump and umbrella-acceleration gates act only while FullRandomMode is on. Changing
 * FullRandomMode resets the ability flags and heal gate and refreshes the item randomizer pool.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using SilksongItemRandomizer;
using UnityEngine;

namespace StartingAbilityPicker
{
    [HarmonyPatch]
    public static class DirectionPatch
    {
        /// <summary>
        /// Getters used by Prefix_DoAttack and the facing checks. Each takes the owning object
        /// boxed as object and returns the member value boxed, or is null when the member was not
        /// found.
        /// </summary>
        private static readonly Func<object, object> InputHandlerGetter;
        private static readonly Func<object, object> InputActionsGetter;
        private static readonly Func<object, object> UpGetter;
        private static readonly Func<object, object> DownGetter;
        private static readonly Func<object, object> IsPressedGetter;
        private static readonly Func<object, object> FacingRightGetter;
        private static readonly Func<object, object> CStateGetter;
        private static readonly Func<object, object> OnGroundGetter;
        private static readonly Func<object, object> AllowAttackCancellingDownspikeRecoveryGetter;

        /// <summary>
        /// Second chain used by GetMoveInput to reach MoveVector.Vector; _inputHandlerGetter holds
        /// the same delegate as InputHandlerGetter.
        /// </summary>
        private static Func<object, object> _inputHandlerGetter;
        private static Func<object, object> _inputActionsGetter;
        private static Func<object, object> _moveVectorGetter;
        private static Func<object, object> _moveVectorPropertyGetter;

        /// <summary>
        /// Backing value of FullRandomMode, seeded from config in the static constructor without
        /// running ApplyFullRandomMode.
        /// </summary>
        private static bool _fullRandomMode;
        /// <summary>
        /// UmbrellaMotionXV2 field infos looked up lazily on the first gated DoAccelerate call; a
        /// null _umInputHandlerField triggers the lookup.
        /// </summary>
        private static FieldInfo _umInputHandlerField;
        private static FieldInfo _umRb2dField;
        private static FieldInfo _umWindObjectField;

        public static bool FullRandomMode
        {
            get => _fullRandomMode;
            set
            {
                // Assigning the current value does nothing, so the flag resets and pool refresh in
                // ApplyFullRandomMode run only on a real change.
                if (_fullRandomMode == value) return;
                _fullRandomMode = value;
                ApplyFullRandomMode(value);
            }
        }

        static DirectionPatch()
        {
            // If the config entry is not bound yet, the mode starts off.
            _fullRandomMode = Plugin.CfgFullRandomMode?.Value ?? false;

            var heroControllerType = typeof(HeroController);
            // NonPublic and Public are both included, so the lookup finds the field whatever its
            // access. A missing field yields null, and BuildGetter then returns null.
            var inputHandlerField = heroControllerType.GetField("inputHandler", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            var facingRightField = heroControllerType.GetField("facingRight", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            var cStateField = heroControllerType.GetField("cState", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            var allowAttackField = heroControllerType.GetField("allowAttackCancellingDownspikeRecovery", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            InputHandlerGetter = BuildGetter(heroControllerType, inputHandlerField);
            FacingRightGetter = BuildGetter(heroControllerType, facingRightField);
            CStateGetter = BuildGetter(heroControllerType, cStateField);
            AllowAttackCancellingDownspikeRecoveryGetter = BuildGetter(heroControllerType, allowAttackField);

            // Each nested level is resolved from the declared type of the level above, so a
            // missing outer field leaves every getter beneath it null.
            if (inputHandlerField != null)
            {
                var inputHandlerType = inputHandlerField.FieldType;
                var inputActionsField = inputHandlerType.GetField("inputActions", BindingFlags.Public | BindingFlags.Instance);
                InputActionsGetter = BuildGetter(inputHandlerType, inputActionsField);

                if (inputActionsField != null)
                {
                    var actionsType = inputActionsField.FieldType;
                    var upField = actionsType.GetField("Up");
                    var downField = actionsType.GetField("Down");
                    UpGetter = BuildGetter(actionsType, upField);
                    DownGetter = BuildGetter(actionsType, downField);
                    if (upField != null)
                    {
                        // The IsPressed getter is built from Up's field type and is also applied
                        // to Down's action.
                        IsPressedGetter = BuildGetter(upField.FieldType, upField.FieldType.GetProperty("IsPressed"));
                    }
                }
            }

            if (cStateField != null)
            {
                var cStateType = cStateField.FieldType;
                var onGroundField = cStateType.GetField("onGround", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                OnGroundGetter = BuildGetter(cStateType, onGroundField);
            }

            _inputHandlerGetter = InputHandlerGetter;
            if (inputHandlerField != null)
            {
                var inputHandlerType = inputHandlerField.FieldType;
                var inputActionsField = inputHandlerType.GetField("inputActions", BindingFlags.Public | BindingFlags.Instance);
                _inputActionsGetter = BuildGetter(inputHandlerType, inputActionsField);
                if (inputActionsField != null)
                {
                    var actionsType = inputActionsField.FieldType;
                    var moveVectorField = actionsType.GetField("MoveVector", BindingFlags.Public | BindingFlags.Instance);
                    _moveVectorGetter = BuildGetter(actionsType, moveVectorField);
                    if (moveVectorField != null)
                    {
                        _moveVectorPropertyGetter = BuildGetter(moveVectorField.FieldType, moveVectorField.FieldType.GetProperty("Vector", BindingFlags.Public | BindingFlags.Instance));
                    }
                }
            }
        }

        /// <summary>
        /// Compiles (object instance) =&gt; (object)((instanceType)instance).member, so later reads
        /// skip per-call reflection; value-type members are boxed by the final Convert. Returns
        /// null for a null type or member, for a member that is neither a field nor a property, or
        /// when building or compiling throws.
        /// </summary>
        private static Func<object, object> BuildGetter(Type instanceType, MemberInfo member)
        {
            if (instanceType == null || member == null)
                return null;

            try
            {
                var instanceParam = Expression.Parameter(typeof(object), "instance");
                var typedInstance = Expression.Convert(instanceParam, instanceType);
                Expression accessExpression = member switch
                {
                    FieldInfo field => Expression.Field(typedInstance, field),
                    PropertyInfo prop => Expression.Property(typedInstance, prop),
                    _ => null
                };
                if (accessExpression == null) return null;

                var convertToObject = Expression.Convert(accessExpression, typeof(object));
                var lambda = Expression.Lambda<Func<object, object>>(convertToObject, instanceParam);
                return lambda.Compile();
            }
            catch
            {
                return null;
            }
        }

        public static void SetAllowAttackDirection(bool allowUp, bool allowLeft, bool allowRight)
        {
            // Writes the same values to both the Allow*Attack properties read by the attack gate
            // and the lower-case allow* members on Plugin.
            Plugin.AllowUpwardAttack = allowUp;
            Plugin.AllowLeftAttack = allowLeft;
            Plugin.AllowRightAttack = allowRight;

            Plugin.allowUpward = allowUp;
            Plugin.allowLeft = allowLeft;
            Plugin.allowRight = allowRight;
        }

        public static void SetAllowDashDirection(bool allowLeft, bool allowRight)
        {
            Plugin.AllowDashLeft = allowLeft;
            Plugin.AllowDashRight = allowRight;
        }

        public static void SetAllowHarpoonDirection(bool allowLeft, bool allowRight)
        {
            Plugin.AllowHarpoonLeft = allowLeft;
            Plugin.AllowHarpoonRight = allowRight;
        }

        public static void SetAllowFloatDirection(bool allowLeft, bool allowRight)
        {
            Plugin.AllowFloatLeft = allowLeft;
            Plugin.AllowFloatRight = allowRight;
        }

        public static void SetAllowWallJumpDirection(bool allowLeft, bool allowRight)
        {
            Plugin.AllowWallJumpLeft = allowLeft;
            Plugin.AllowWallJumpRight = allowRight;
        }

        public static void SetAllowHeal(bool allow)
        {
            Plugin.AllowHeal = allow;
        }

        private static void ApplyFullRandomMode(bool enabled)
        {
            // Turning the mode on locks heal and every dash, harpoon, float and wall-jump
            // direction until something grants them again. Turning it off only lifts the heal gate
            // and leaves the direction flags as they were.
            if (enabled)
            {
                SharedRuntimeSettings.HealGateEnabled = true;
                SetAllowHeal(false);
                SetAllowDashDirection(false, false);
                SetAllowHarpoonDirection(false, false);
                SetAllowFloatDirection(false, false);
                SetAllowWallJumpDirection(false, false);
            }
            else
            {
                SharedRuntimeSettings.HealGateEnabled = false;
                SetAllowHeal(true);
            }

            Plugin.Log.LogInfo($"全随机模式 {(enabled ? "开启" : "关闭")}");
            // The pool is rebuilt after the flags change on both transitions.
            SilksongItemRandomizer.ItemRandomizer.RefreshPool();
        }

        /// <summary>
        /// Returns the x component of the hero's move vector through the chained getters, or 0 when
        /// any link is null or a read throws. A null last getter makes the Vector2 unbox throw, so
        /// that case also ends at 0.
        /// </summary>
        private static float GetMoveInput()
        {
            try
            {
                var inputHandler = _inputHandlerGetter?.Invoke(HeroController.instance);
                if (inputHandler == null) return 0f;
                var inputActions = _inputActionsGetter?.Invoke(inputHandler);
                if (inputActions == null) return 0f;
                var moveAction = _moveVectorGetter?.Invoke(inputActions);
                if (moveAction == null) return 0f;
                var vector = (Vector2)_moveVectorPropertyGetter?.Invoke(moveAction);
                return vector.x;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// An earlier prefix that already cancelled the call is respected. Blocking returns false,
        /// which skips the original.
        /// </summary>
        [HarmonyPatch(typeof(HeroController), "DoAttack")]
        [HarmonyPrefix]
        private static bool Prefix_DoAttack(HeroController __instance, bool __runOriginal)
        {
            try
            {
                if (!__runOriginal) return false;
                var inputHandler = InputHandlerGetter?.Invoke(__instance);
                // Missing input data lets the attack through rather than blocking it.
                if (inputHandler == null) return true;
                var inputActions = InputActionsGetter?.Invoke(inputHandler);
                if (inputActions == null) return true;

                var upAction = UpGetter?.Invoke(inputActions);
                var downAction = DownGetter?.Invoke(inputActions);
                bool upPressed = upAction != null && IsPressedGetter != null && (bool)IsPressedGetter(upAction);
                bool downPressed = downAction != null && IsPressedGetter != null && (bool)IsPressedGetter(downAction);

                // When the facingRight field was not found, a positive x scale on the transform
                // counts as facing right; every other gate here uses the same fallback.
                bool facingRight = FacingRightGetter != null ? (bool)FacingRightGetter(__instance) : __instance.transform.localScale.x > 0;

                // Defaults to grounded, so an unreadable cState makes a down press count as a
                // grounded attack.
                bool isGrounded = true;
                var cState = CStateGetter?.Invoke(__instance);
                if (cState != null && OnGroundGetter != null)
                {
                    isGrounded = (bool)OnGroundGetter(cState);
                }

                bool cancelDownSlash = AllowAttackCancellingDownspikeRecoveryGetter != null && (bool)AllowAttackCancellingDownspikeRecoveryGetter(__instance);

                bool allowUp = Plugin.AllowUpwardAttack;
                bool allowLeft = Plugin.AllowLeftAttack;
                bool allowRight = Plugin.AllowRightAttack;

                // Up takes precedence over down. A down press is never blocked when airborne or
                // when downspike recovery may be cancelled. Any other case, for example down while
                // grounded, is decided by the horizontal flag picked by facing.
                bool blockAttack;
                if (upPressed)
                {
                    blockAttack = !allowUp;
                }
                else if (downPressed && (cancelDownSlash || !isGrounded))
                {
                    blockAttack = false;
                }
                else
                {
                    blockAttack = facingRight ? !allowLeft : !allowRight;
                }

                if (blockAttack)
                {
                    __runOriginal = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and the attack allowed.
                Plugin.Log.LogError($"DirectionPatch.DoAttack 出错: {ex}");
            }
            return true;
        }

        [HarmonyPatch(typeof(HeroController), "HeroDash")]
        [HarmonyPrefix]
        private static bool Prefix_HeroDash(HeroController __instance, bool __runOriginal)
        {
            // Outside full random mode, dashing is not restricted.
            if (!FullRandomMode) return true;
            bool facingRight = FacingRightGetter != null ? (bool)FacingRightGetter(__instance) : __instance.transform.localScale.x > 0;
            if (!(facingRight ? Plugin.AllowDashLeft : Plugin.AllowDashRight))
            {
                __runOriginal = false;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(HeroController), "CanHarpoonDash")]
        [HarmonyPostfix]
        private static void Postfix_CanHarpoonDash(HeroController __instance, ref bool __result)
        {
            // Only narrows a true result; a false from the game stays false.
            if (!__result) return;
            if (!FullRandomMode) return;
            bool facingRight = FacingRightGetter != null ? (bool)FacingRightGetter(__instance) : __instance.transform.localScale.x > 0;
            if (!(facingRight ? Plugin.AllowHarpoonLeft : Plugin.AllowHarpoonRight))
            {
                __result = false;
            }
        }

        [HarmonyPatch(typeof(HeroController), "StartFloat")]
        [HarmonyPrefix]
        private static bool Prefix_StartFloat(HeroController __instance)
        {
            // Returning false skips StartFloat for a locked facing direction.
            if (!FullRandomMode) return true;
            bool facingRight = FacingRightGetter != null ? (bool)FacingRightGetter(__instance) : __instance.transform.localScale.x > 0;
            if (!(facingRight ? Plugin.AllowFloatLeft : Plugin.AllowFloatRight))
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(HeroController), "DoWallJump")]
        [HarmonyPrefix]
        private static bool Prefix_DoWallJump(HeroController __instance)
        {
            if (!FullRandomMode) return true;
            bool facingRight = FacingRightGetter != null ? (bool)FacingRightGetter(__instance) : __instance.transform.localScale.x > 0;
            if (!(facingRight ? Plugin.AllowWallJumpLeft : Plugin.AllowWallJumpRight))
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(UmbrellaMotionXV2), "DoAccelerate")]
        [HarmonyPrefix]
        private static bool Prefix_DoAccelerate(UmbrellaMotionXV2 __instance)
        {
            if (!FullRandomMode) return true;
            // With both float directions allowed, the game's own acceleration runs unchanged.
            if (Plugin.AllowFloatLeft && Plugin.AllowFloatRight) return true;

            try
            {
                var umType = typeof(UmbrellaMotionXV2);
                // The three field infos are cached together; rb2d is looked up on the base type,
                // so it must be declared there.
                if (_umInputHandlerField == null)
                {
                    _umInputHandlerField = umType.GetField("inputHandler", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    _umWindObjectField = umType.GetField("windObject", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    _umRb2dField = umType.BaseType.GetField("rb2d", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                }

                object inputHandler = _umInputHandlerField?.GetValue(__instance);
                if (inputHandler == null) return true;
                // This input chain uses per-call reflection rather than the compiled getters.
                object inputActions = inputHandler.GetType().GetField("inputActions")?.GetValue(inputHandler);
                if (inputActions == null) return true;

                var rightAction = inputActions.GetType().GetField("Right")?.GetValue(inputActions);
                var leftAction = inputActions.GetType().GetField("Left")?.GetValue(inputActions);
                if (rightAction == null || leftAction == null) return true;

                var isPressedProp = rightAction.GetType().GetProperty("IsPressed");
                bool rightPressed = (bool)isPressedProp.GetValue(rightAction, null);
                bool leftPressed = (bool)isPressedProp.GetValue(leftAction, null);

                // A pressed direction counts only when its flag allows it; with both pressed and
                // allowed, right wins in the branch below.
                bool allowRight = rightPressed && Plugin.AllowFloatRight;
                bool allowLeft = leftPressed && Plugin.AllowFloatLeft;

                var maxSpeedField = umType.GetField("maxSpeed", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                var accelerationFactorField = umType.GetField("accelerationFactor", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                var decelerationFactorField = umType.GetField("decelerationFactor", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                var maxSpeed = (FsmFloat)maxSpeedField?.GetValue(__instance);
                var accelerationFactor = (FsmFloat)accelerationFactorField?.GetValue(__instance);
                var decelerationFactor = (FsmFloat)decelerationFactorField?.GetValue(__instance);
                // When a tuning value is missing, returning true hands control back to the game's
                // DoAccelerate.
                if (maxSpeed == null || accelerationFactor == null || decelerationFactor == null) return true;

                float maxVal = maxSpeed.Value;
                float accVal = accelerationFactor.Value;
                float decVal = decelerationFactor.Value;

                object windObject = _umWindObjectField?.GetValue(__instance);
                object rb2dObj = _umRb2dField?.GetValue(__instance);
                if (rb2dObj == null) return true;

                // Speed is read from the wind object's SelfXSpeed when both exist, otherwise from
                // the rigidbody, and is written back to the same place below.
                float velocityX;
                var xSpeedProp = windObject?.GetType().GetProperty("SelfXSpeed");
                if (windObject != null && xSpeedProp != null)
                {
                    velocityX = (float)xSpeedProp.GetValue(windObject, null);
                }
                else
                {
                    velocityX = ((Rigidbody2D)rb2dObj).linearVelocity.x;
                }

                // Example: with maxVal 10 and accVal 3, a velocityX of 9 with right allowed
                // becomes 12, then the clamp below brings it to 10. With no allowed input, a
                // velocityX of 2 and a decVal of 5 gives -3, which is snapped to 0, so
                // deceleration never reverses direction.
                if (allowRight)
                {
                    if (velocityX < maxVal)
                        velocityX += accVal;
                }
                else if (allowLeft)
                {
                    if (velocityX > -maxVal)
                        velocityX -= accVal;
                }
                else
                {
                    if (velocityX > 0)
                    {
                        velocityX -= decVal;
                        if (velocityX < 0) velocityX = 0;
                    }
                    else if (velocityX < 0)
                    {
                        velocityX += decVal;
                        if (velocityX > 0) velocityX = 0;
                    }
                }

                if (velocityX < -maxVal) velocityX = -maxVal;
                if (velocityX > maxVal) velocityX = maxVal;

                if (windObject != null && xSpeedProp != null)
                {
                    xSpeedProp.SetValue(windObject, velocityX, null);
                }
                else
                {
                    ((Rigidbody2D)rb2dObj).linearVelocity = new Vector2(velocityX, ((Rigidbody2D)rb2dObj).linearVelocity.y);
                }

                // Returning false skips the game's DoAccelerate, so this code replaces it for this
                // call.
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[DirectionPatch] 漂浮方向锁异常: {ex}");
            }
            return true;
        }

        [HarmonyPatch(typeof(HeroController), "CanBind")]
        [HarmonyPostfix]
        private static void Postfix_CanBind(ref bool __result)
        {
            if (!__result) return;
            // Binding is refused only while the heal gate is on and heal is not allowed;
            // ApplyFullRandomMode sets both together.
            if (SharedRuntimeSettings.HealGateEnabled && !Plugin.AllowHeal)
            {
                __result = false;
            }
        }
    }
}
