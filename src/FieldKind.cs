/*
 * Declares six field categories, Plain through Rebased, as one enum.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace UltrakillTAS
{
    public enum FieldKind { Plain, TimeSince, Array, Null, Deep, Rebased }
}
