// Local market for Wallpip: one JSON request per stdin line, one snapshot per stdout line.
// Usage: node local/market.mjs --stdio <inventory folder>
import { createInterface } from "node:readline";
import { mkdirSync, readFileSync, writeFileSync } from "node:fs";
import { join } from "node:path";

const folder = process.argv[process.argv.indexOf("--stdio") + 1];
mkdirSync(folder, { recursive: true });

const shelves = {
  CURSOR: ["winter.cursor.candy-cane", "winter.cursor.carrot", "winter.cursor.snowman-hand", "winter.cursor.mitten", "winter.cursor.wishing-star"],
  SNOWMAN: ["winter.snowman.base", "winter.snowman.warm-neighbor", "winter.snowman.lamplighter", "winter.snowman.christmas-maestro", "winter.snowman.winter-keeper"],
  SNOWPLOW: ["winter.plow.classic", "winter.plow.farm-helper", "winter.plow.christmas-pickup", "winter.plow.polar-post", "winter.plow.northern-express"],
};
const slots = { CURSOR: "POINTER", SNOWMAN: "BASE", SNOWPLOW: "VEHICLE" };
// Shelf rank 2 opens at a 5-day visit streak, rank 3 at 14 days, rank 5 once ranks 1 to 4 are owned.
const milestones = [5, 14];

function day(offset) {
  const d = new Date();
  d.setDate(d.getDate() + offset);
  return d;
}
function key(d) {
  return d.getFullYear() + "-" + String(d.getMonth() + 1).padStart(2, "0") + "-" + String(d.getDate()).padStart(2, "0");
}
function file(account) {
  return join(folder, encodeURIComponent(account || "local") + ".json");
}
function load(account) {
  try { return JSON.parse(readFileSync(file(account), "utf8")); }
  catch { return { streakDays: 0, lastVisitDay: null, equipped: {} }; }
}

function visit(state, offset) {
  const today = key(day(offset));
  if (state.lastVisitDay === today) return;
  state.streakDays = state.lastVisitDay === key(day(offset - 1)) ? state.streakDays + 1 : 1;
  state.lastVisitDay = today;
}

function snapshot(state, offset) {
  const catalog = [], items = [];
  for (const [category, skus] of Object.entries(shelves)) {
    skus.forEach((sku, i) => {
      const rank = i + 1;
      const type = rank === 1 ? "INCLUDED" : rank < 4 ? "REWARD" : "PURCHASE";
      const owned = rank === 1 || (rank < 4 && state.streakDays >= milestones[rank - 2])
        || (rank === 5 && skus.slice(0, 4).every((s) => items.includes(s)));
      if (owned) items.push(sku);
      catalog.push({ sku, category, slot: slots[category], marketPosition: rank, title: sku, acquisitionType: type,
        availability: "AVAILABLE", accessStatus: owned ? "OWNED" : "LOCKED", publicStatus: "PUBLIC",
        requiresSku: null, offerId: null, price: null });
    });
  }
  const next = milestones.find((m) => m > state.streakDays);
  const tomorrow = day(offset + 1);
  tomorrow.setHours(0, 0, 0, 0);
  return {
    offline: false, error: null, companions: [], catalog,
    progress: { streakDays: state.streakDays, lastVisitDay: state.lastVisitDay, nextDayAt: tomorrow.toISOString(), nextMilestone: next ?? null },
    collection: { legacyItems: null, items, equipped: state.equipped },
  };
}

function handle(request) {
  const offset = Number(request.days) || 0;
  const state = load(request.account);
  visit(state, offset);
  let result = snapshot(state, offset);
  if (request.method === "PUT") {
    const item = result.catalog.find((p) => p.sku === request.sku);
    if (!item || item.slot !== request.slot || !result.collection.items.includes(request.sku)) return { error: "not_owned" };
    state.equipped[request.slot] = request.sku;
  } else if (request.method === "DELETE") {
    delete state.equipped[request.slot];
  } else if (request.method !== "GET") {
    return { error: "bad_method" };
  }
  writeFileSync(file(request.account), JSON.stringify(state));
  return result;
}

createInterface({ input: process.stdin }).on("line", (line) => {
  let reply;
  try { reply = handle(JSON.parse(line)); }
  catch (e) { reply = { error: String(e && e.message || e) }; }
  process.stdout.write(JSON.stringify(reply) + "\n");
});
