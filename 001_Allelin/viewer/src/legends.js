// (being written)
export function api(ctx) {
  return {};
}
