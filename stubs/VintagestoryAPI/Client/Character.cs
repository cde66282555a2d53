/*
 * Stand-in for the game engine's types that the mod reaches by name or patches (not the real
 * engine): the character dialog and the character inventory, the entity shape renderers, and the
 * texture reference of an item or block type. The character inventory holds 15 clothing slots,
 * each made by NewSlot, and keeps its slot count and stacks through ToTreeAttributes/FromTreeAttributes.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class CompositeTexture
    {
        public AssetLocation Base;
    }
}

namespace Vintagestory.Common
{
    public class InventoryCharacter : InventoryBasePlayer
    {
        ItemSlot[] slots;

        public InventoryCharacter(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
        {
            slots = GenSlots(15);
        }

        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] => slots[slotId];

        ItemSlot[] GenSlots(int count)
        {
            var made = new ItemSlot[count];
            for (int i = 0; i < count; i++) made[i] = NewSlot(i);
            return made;
        }

        protected virtual ItemSlot NewSlot(int slotId) => new ItemSlot(this);

        // The slot count, and each filled slot's stack under its index.
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("qslots", slots.Length);
            for (int i = 0; i < slots.Length; i++)
                if (slots[i].Itemstack is { } stack) { var t = new TreeAttribute(); stack.ToTree(t); tree["slot" + i] = t; }
        }

        public virtual void FromTreeAttributes(ITreeAttribute tree)
        {
            slots = GenSlots(tree.GetInt("qslots", slots.Length));
            for (int i = 0; i < slots.Length; i++)
                if (tree.GetTreeAttribute("slot" + i) is { } t) slots[i].Itemstack = ItemStack.FromTree(t, Api.World);
        }
    }
}

namespace Vintagestory.Client.NoObf
{
    /* The character window; opening it composes the character tab around the inset. */
    public class GuiDialogCharacter : GuiDialog
    {
        ElementBounds insetSlotBounds;
        IInventory characterInv;
        public GuiComposer SingleComposer;

        public GuiDialogCharacter(ICoreClientAPI capi) : base(capi) { }

        public override void OnGuiOpened()
        {
            characterInv = capi.World.Player?.InventoryManager?.GetOwnInventory(GlobalConstants.characterInvClassName);
            ComposeCharacterTab(SingleComposer = new GuiComposer());
        }

        void ComposeCharacterTab(GuiComposer compo)
        {
            insetSlotBounds = ElementBounds.Fixed(0, 20, 200, 260);
        }

        void SendInvPacket(object packet) => capi.Network.SendPacketClient(packet);
    }
}

namespace Vintagestory.GameContent
{
    /* Draws one entity's shape; the opaque pass takes up the light at the entity's block. */
    public class EntityShapeRenderer
    {
        public Entity entity;
        public float[] ModelMat = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        protected Vec4f lightrgbs;

        public EntityShapeRenderer(Entity entity) { this.entity = entity; }

        public virtual void DoRender3DOpaque(float dt, bool isShadowPass)
        {
            lightrgbs = entity.World?.BlockAccessor?.GetLightRGBs(entity.Pos.AsBlockPos);
        }
    }

    public class EntityPlayerShapeRenderer : EntityShapeRenderer
    {
        public EntityPlayerShapeRenderer(Entity entity) : base(entity) { }

        public override void DoRender3DOpaque(float dt, bool isShadowPass) => base.DoRender3DOpaque(dt, isShadowPass);
    }
}
